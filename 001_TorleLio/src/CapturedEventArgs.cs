using System;
using System.CodeDom;

namespace TorleLio
{
    /// <summary>
    /// Use this event argument to return the captured template to your application.
    /// You can add more properties if you need to pass more information to your application.
    /// </summary>
    public class CapturedEventArgs : EventArgs
    {
        /// <summary>
        /// Null until the capture code assigns a template.
        /// </summary>
        private string m_capTemplate = null;

        public string TemplateCapture
        {
            get { return m_capTemplate; }
            set { m_capTemplate = value; }
        }        

        public CapturedEventArgs()
        {            
        }
    }
}
