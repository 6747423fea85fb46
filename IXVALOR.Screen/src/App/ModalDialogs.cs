/*
 * Provides a masked password text box that hides its contents from accessibility tools as well as
 * from the screen, and a helper that builds a modal confirmation window over an owner window.
 * Confirm completes with true when the accept button is pressed and false when cancel is pressed.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Media.Imaging;

namespace IXVALOR.App;

public class PasswordEntry : TextBox
{
    public PasswordEntry() => PasswordChar='●';
    /// <summary>
    /// Returning the base type makes this subclass use the TextBox styles and theme; otherwise
    /// styles keyed to TextBox would not match it.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(TextBox);
    protected override AutomationPeer OnCreateAutomationPeer() => new PasswordPeer(this);
    /// <summary>
    /// Exposes the field as an editable value whose Value is always empty, so screen readers never
    /// read the password, while SetValue still writes Text.
    /// </summary>
    sealed class PasswordPeer : ControlAutomationPeer,IValueProvider
    {
        readonly PasswordEntry owner;
        public PasswordPeer(PasswordEntry owner) : base(owner) => this.owner=owner;
        public bool IsReadOnly => owner.IsReadOnly;
        public string Value => string.Empty;
        public void SetValue(string value) => owner.Text=value;
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Edit;
        protected override string GetNameCore() => owner.Watermark ?? IXVALOR.Core.UiText.Get("Пароль");
        protected override string GetPlaceholderTextCore() => owner.Watermark ?? IXVALOR.Core.UiText.Get("Пароль");
        protected override string GetHelpTextCore() => IXVALOR.Core.UiText.Get("Защищённое поле пароля. Содержимое скрыто.");
        /// <summary>
        /// Reports no children, so the inner text presenter cannot expose the text some other way.
        /// </summary>
        protected override IReadOnlyList<AutomationPeer> GetOrCreateChildrenCore() => Array.Empty<AutomationPeer>();
    }
}

internal static class Dialogs
{
    public static async Task<bool> Confirm(Window owner,string title,string message,string? accept=null)
    {
        var dialog=new Window{Width=590,SizeToContent=SizeToContent.Height,CanResize=false,Title=title,WindowStartupLocation=WindowStartupLocation.CenterOwner,Icon=owner.Icon};
        Button confirm=new Button{Content=accept ?? IXVALOR.Core.UiText.Get("Продолжить")},cancel=new Button{Content=IXVALOR.Core.UiText.Get("Отмена")};confirm.Classes.Add("primary");
        var buttons=new StackPanel{Orientation=Orientation.Horizontal,Spacing=12,HorizontalAlignment=HorizontalAlignment.Right,Children={cancel,confirm}};
        dialog.Content=new StackPanel{Margin=new Thickness(28),Spacing=22,Children={new TextBlock{Text=title,FontSize=22,FontWeight=FontWeight.SemiBold,TextWrapping=TextWrapping.Wrap},new TextBlock{Text=message,TextWrapping=TextWrapping.Wrap,LineHeight=23},buttons}};
        // Each button closes the dialog with its own result, which ShowDialog<bool> below passes
        // back to the caller.
        confirm.Click+=(_,_)=>dialog.Close(true); cancel.Click+=(_,_)=>dialog.Close(false);
        return await dialog.ShowDialog<bool>(owner);
    }
}
