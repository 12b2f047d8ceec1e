// Stand-in for the MessageBox.Avalonia package (not served by the registry): the calls the installer makes,
// a modal Avalonia window with a title, a text and a row of buttons, answering the button clicked.
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using MsBox.Avalonia.Enums;

namespace MsBox.Avalonia.Enums
{
    /// <summary>
    /// The library's ButtonEnum and ButtonResult have more members than these, such as YesNoCancel,
    /// OkAbort, Abort and None.
    /// </summary>
    public enum ButtonEnum { Ok, OkCancel, YesNo }

    public enum ButtonResult { Ok, Cancel, Yes, No }
}

namespace MsBox.Avalonia
{
    public static class MessageBoxManager
    {
        public static MessageBox GetMessageBoxStandard(string title, string text, ButtonEnum buttons) => new(title, text, buttons);
    }

    public class MessageBox(string title, string text, ButtonEnum buttons)
    {
        public Task<ButtonResult> ShowWindowDialogAsync(Window owner)
        {
            ButtonResult[] results = buttons switch
            {
                ButtonEnum.OkCancel => [ButtonResult.Ok, ButtonResult.Cancel],
                ButtonEnum.YesNo => [ButtonResult.Yes, ButtonResult.No],
                _ => [ButtonResult.Ok]
            };
            // Closing the window without a button answers as the last button does.
            var answer = results[^1];
            var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
            var window = new Window
            {
                Title = title,
                SizeToContent = SizeToContent.WidthAndHeight,
                MaxWidth = 600,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new StackPanel
                {
                    Margin = new global::Avalonia.Thickness(16),
                    Spacing = 16,
                    Children = { new TextBlock { Text = text, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap }, buttonRow }
                }
            };
            foreach (var result in results)
            {
                var button = new Button { Content = result.ToString(), MinWidth = 80 };
                button.Click += (_, _) =>
                {
                    answer = result;
                    window.Close();
                };
                buttonRow.Children.Add(button);
            }
            return window.ShowDialog(owner).ContinueWith(_ => answer, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
