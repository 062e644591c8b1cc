/*
 * Carries the details of a failed browser navigation (URL, target frame and status code) along
 * with a Cancel flag. Every field can be both read and written.
 */
using System;
using System.Windows.Forms;

namespace Obrotro.VDA.WelcomeScreen
{
    public class WebBrowserNavigateErrorEventArgs : EventArgs
    {
        private string urlValue;
        private string frameValue;
        private int statusCodeValue;
        private bool cancelValue;

        public WebBrowserNavigateErrorEventArgs(string url, string frame, int statusCode, bool cancel)
        {
            urlValue = url;
            frameValue = frame;
            statusCodeValue = statusCode;
            // Cancel starts from the constructor argument and can be set by a handler, so the
            // decision goes back to the code that raised the event through this same object.
            cancelValue = cancel;
        }

        public String Url
        {
            get { return urlValue; }
            set { urlValue = value; }
        }

        public string Frame
        {
            get { return frameValue; }
            set { frameValue = value; }
        }

        public int StatusCode
        {
            get { return statusCodeValue; }
            set { statusCodeValue = value; }
        }

        public bool Cancel
        {
            get { return cancelValue; }
            set { cancelValue = value; }
        }


    }

}
