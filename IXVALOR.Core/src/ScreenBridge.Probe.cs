namespace IXVALOR.Core;

public sealed partial class ScreenBridge
{
    /// <summary>SHA-256 of the embedded controls check (Assets/bridge-probe-armv7).</summary>
    private const string ProbeHash = "415d16b33c953fcc4292501948868268878bd3ad1665575360ec80151b23239a";
}
