/*
 * Provides a modal confirm dialog and a masked password box for the Avalonia UI. Confirm builds a
 * small window over its owner and returns the button choice, and PasswordEntry hides its text and
 * supplies its own automation peer so assistive tools see an edit field that never exposes the
 * password.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia;
using System.Threading.Tasks;
using IXVALOR.Core;

namespace IXVALOR.App;

internal static class Dialogs
{
 /// <summary>
 /// Resolves true only for the accept button; Cancel gives false, and closing the window without a
 /// choice gives default(bool), which is also false. A null accept label falls back to a localized
 /// default.
 /// </summary>
 public static async Task<bool> Confirm(Window owner,string title,string message,string? accept=null)
 {
  var dialog=new Window{Title=title,Width=590,SizeToContent=SizeToContent.Height,CanResize=false,WindowStartupLocation=WindowStartupLocation.CenterOwner,Icon=owner.Icon};
  var cancel=new Button{Content=UiText.Get("Отмена")}; var go=new Button{Content=accept??UiText.Get("Продолжить"),Classes={"primary"}};
  var buttons=new StackPanel{Orientation=Orientation.Horizontal,Spacing=12,HorizontalAlignment=HorizontalAlignment.Right,Children={cancel,go}};
  dialog.Content=new StackPanel{Margin=new Thickness(28),Spacing=22,Children={new TextBlock{Text=title,FontSize=22,FontWeight=FontWeight.SemiBold,TextWrapping=TextWrapping.Wrap},new TextBlock{Text=message,TextWrapping=TextWrapping.Wrap,LineHeight=23},buttons}};
  go.Click+=(_,_)=>dialog.Close(true); cancel.Click+=(_,_)=>dialog.Close(false);
  return await dialog.ShowDialog<bool>(owner);
 }
}

/// <summary>Masked text box that keeps the standard text box style and exposes an accessible password peer.</summary>
public class PasswordEntry : TextBox
{
 public PasswordEntry() => PasswordChar='●';
 /// <summary>
 /// Styles select on this key, so the subclass keeps the TextBox theme and template instead of
 /// getting no theme.
 /// </summary>
 protected override Type StyleKeyOverride => typeof(TextBox);
 /// <summary>
 /// Reports an Edit control whose Value is always empty, so screen readers cannot read the text,
 /// while SetValue still writes to Text; the name and placeholder fall back to a localized label
 /// when Watermark is null.
 /// </summary>
 sealed class PasswordPeer : Avalonia.Automation.Peers.ControlAutomationPeer, Avalonia.Automation.Provider.IValueProvider
 {
  readonly PasswordEntry owner;
  public PasswordPeer(PasswordEntry owner) : base(owner) => this.owner = owner;
  public bool IsReadOnly => owner.IsReadOnly;
  public string Value => string.Empty; public void SetValue(string value) => owner.Text = value;
  protected override Avalonia.Automation.Peers.AutomationControlType GetAutomationControlTypeCore() => Avalonia.Automation.Peers.AutomationControlType.Edit;
  protected override string GetNameCore() => owner.Watermark ?? UiText.Get("Пароль");
  protected override string? GetPlaceholderTextCore() => owner.Watermark ?? UiText.Get("Пароль");
  protected override string GetHelpTextCore() => UiText.Get("Защищённое поле пароля. Содержимое скрыто.");
  /// <summary>
  /// No child peers are exposed, so nothing inside the box can surface the hidden text.
  /// </summary>
  protected override IReadOnlyList<Avalonia.Automation.Peers.AutomationPeer> GetOrCreateChildrenCore() => Array.Empty<Avalonia.Automation.Peers.AutomationPeer>();
 }
 /// <summary>
 /// Replaces the default TextBox peer, which would otherwise expose the text value.
 /// </summary>
 protected override Avalonia.Automation.Peers.AutomationPeer? OnCreateAutomationPeer() => new PasswordPeer(this);
}
