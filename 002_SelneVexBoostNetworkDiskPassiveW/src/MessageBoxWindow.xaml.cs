/*
 * Shows a topmost dialog, sized to its content, with one or two buttons whose captions and
 * visibility follow a ButtonEnum layout. The constructor fills the title and body text, wires the
 * click handlers and then styles the buttons. Clicking a button stores a ButtonResult matched to
 * that layout, sets DialogResult and closes the window. Callers open it with ShowDialog and read
 * ButtonResult afterwards, as SelneVexCommonHelper does.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SelneVex.Boost.NetworkDisk.Passive.WPF
{
    /// <summary>
    /// MessageBoxWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MessageBoxWindow : Window
    {
        /// <summary>
        /// Chosen button layout; SetButtonStyle and both click handlers switch on it to decide
        /// captions and results.
        /// </summary>
        ButtonEnum buttonEnum = ButtonEnum.Ok;
        /// <summary>
        /// Stays None unless a button click sets it, so closing with Escape or through the
        /// mouse-down handler leaves it None.
        /// </summary>
        public ButtonResult ButtonResult = ButtonResult.None;

        public MessageBoxWindow(string title, string msg = "", ButtonEnum _buttonEnum = ButtonEnum.YesNo)
        {
            InitializeComponent();
            this.title.Text = title;
            Initialize();
            // With an empty message the title text becomes the body and the window's Title is
            // cleared.
            if (msg.Length == 0)
            {
                this.Title = "";
                this.textBlock.Text = title;
            }
            else
            {
                this.Title = title;
                this.textBlock.Text = msg;
            }
            // Must be assigned before SetButtonStyle, which switches on it; otherwise the field's
            // default Ok layout would be styled.
            buttonEnum = _buttonEnum;
            this.SetButtonStyle();
        }

        private void Initialize()
        {
            Topmost = true;//置顶
            this.SizeToContent = System.Windows.SizeToContent.WidthAndHeight;
            btn_ok.Click += Btn_ok_Click;
            btn_cancel.Click += Btn_cancel_Click;
            System.Windows.Rect maxScrenSize = System.Windows.SystemParameters.WorkArea;//如果电脑只装了一个显示器，得到当前屏幕可见工作区域即除去任务栏的部分
            this.Left = (maxScrenSize.Right - this.Width) / 2;
            this.Top = (maxScrenSize.Bottom - this.Height) / 2;
        }

        /// <summary>
        /// Second button: maps the layout to No, Cancel or Abort; in the Ok layout this button is
        /// collapsed, and a click would leave the result unchanged.
        /// </summary>
        private void Btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            switch (buttonEnum)
            {
                case ButtonEnum.Ok:
                    break;
                case ButtonEnum.YesNo:
                    ButtonResult = ButtonResult.No;
                    break;
                case ButtonEnum.OkCancel:
                    ButtonResult = ButtonResult.Cancel;
                    break;
                case ButtonEnum.OkAbort:
                    ButtonResult = ButtonResult.Abort;
                    break;
                case ButtonEnum.YesNoCancel:
                    ButtonResult = ButtonResult.Cancel;
                    break;
                case ButtonEnum.YesNoAbort:
                    ButtonResult = ButtonResult.No;
                    break;
                default:
                    break;
            }
            // Setting DialogResult is allowed only on a window opened with ShowDialog, where it
            // also closes the window; false reports the dialog as declined.
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Closes without touching ButtonResult or DialogResult, so a ShowDialog caller gets false
        /// and ButtonResult keeps its current value.
        /// </summary>
        private void Button_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// First button: Yes in every Yes-style layout, and ButtonResult.btn_cancel in the Ok,
        /// OkCancel and OkAbort layouts.
        /// </summary>
        private void Btn_ok_Click(object sender, RoutedEventArgs e)
        {
            switch (buttonEnum)
            {
                case ButtonEnum.Ok:
                    ButtonResult = ButtonResult.btn_cancel;
                    break;
                case ButtonEnum.YesNo:
                    ButtonResult = ButtonResult.Yes;
                    break;
                case ButtonEnum.OkCancel:
                    ButtonResult = ButtonResult.btn_cancel;
                    break;
                case ButtonEnum.OkAbort:
                    ButtonResult = ButtonResult.btn_cancel;
                    break;
                case ButtonEnum.YesNoCancel:
                    ButtonResult = ButtonResult.Yes;
                    break;
                case ButtonEnum.YesNoAbort:
                    ButtonResult = ButtonResult.Yes;
                    break;
                default:
                    break;
            }
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Adjusts captions per layout: Ok collapses the second button, the Yes-style layouts
        /// relabel the first button to 是, YesNo and YesNoAbort also relabel the second to 否, and
        /// OkAbort relabels the second to 中止; OkCancel keeps the existing captions.
        /// </summary>
        private void SetButtonStyle()
        {
            switch (buttonEnum)
            {
                case ButtonEnum.Ok:
                    btn_cancel.Visibility = Visibility.Collapsed;
                    break;
                case ButtonEnum.YesNo:
                    btn_cancel.Content = "否";
                    btn_ok.Content = "是";
                    break;
                case ButtonEnum.OkCancel:
                    break;
                case ButtonEnum.OkAbort:
                    btn_cancel.Content = "中止";
                    break;
                case ButtonEnum.YesNoCancel:
                    btn_cancel.Visibility = Visibility.Visible;
                    btn_ok.Content = "是";
                    break;
                case ButtonEnum.YesNoAbort:
                    btn_cancel.Content = "否";
                    btn_ok.Content = "是";
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Escape closes as declined without setting ButtonResult, so callers that test for Yes
        /// read it as a refusal.
        /// </summary>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (e.Key == Key.Escape)
            {
                this.DialogResult = false;
                this.Close();
            }
        }

        /// <summary>
        /// DragMove throws InvalidOperationException unless the left button is still pressed, so
        /// that exception is swallowed.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                this.DragMove();
            }
            catch
            {
            }
        }
    }
}
