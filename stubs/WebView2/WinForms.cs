// Stands in for Microsoft.Web.WebView2.WinForms (the WebView2 control): it shows the address it was sent to and the
// last message posted to it, and delivers the JSON typed into its one-line box (on Enter) as the page's web message.
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox _address = new TextBox { Dock = DockStyle.Top, ReadOnly = true };
        private readonly RichTextBox _posted = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true };
        private readonly TextBox _input = new TextBox { Dock = DockStyle.Bottom };

        public WebView2()
        {
            _input.KeyDown += OnInputKeyDown;
            Controls.Add(_posted);
            Controls.Add(_input);
            Controls.Add(_address);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            var unused = Handle;   // the real control hosts the browser in its own window
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this);
            }
            return Task.FromResult(0);
        }

        internal void ShowAddress(string uri, bool ok)
        {
            _address.Text = uri + (ok ? "" : "  (navigation failed)");
        }

        internal void ShowMessage(string json)
        {
            _posted.Text = json;
        }

        private void OnInputKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter || CoreWebView2 == null)
            {
                return;
            }
            e.SuppressKeyPress = true;
            string text = _input.Text.Trim();
            _input.Clear();
            CoreWebView2.Receive(text);
        }
    }
}
