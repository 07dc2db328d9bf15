// Stand-in for Flash Player's ActiveX control (AxShockwaveFlashObjects.AxShockwaveFlash); it plays no movie.
// What the movie would do, the person at the terminal does: each line of standard input is one
// ExternalInterface request, raised as FlashCall on the control's UI thread; each CallFunction request
// is written to standard output, a line each.
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace AxShockwaveFlashObjects
{
    public delegate void _IShockwaveFlashEvents_FlashCallEventHandler(object sender, _IShockwaveFlashEvents_FlashCallEvent e);

    public class _IShockwaveFlashEvents_FlashCallEvent
    {
        public string request;

        public _IShockwaveFlashEvents_FlashCallEvent(string request)
        {
            this.request = request;
        }
    }

    public class AxShockwaveFlash : Control, ISupportInitialize
    {
        private Thread ctReader = null;

        public string AllowFullScreen { get; set; }
        public string CtlScale { get; set; }
        public string Movie { get; set; }
        public bool Menu { get; set; }
        public AxHost.State OcxState { get; set; }

        public event _IShockwaveFlashEvents_FlashCallEventHandler FlashCall;

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public string CallFunction(string request)
        {
            Console.Out.WriteLine(request);
            Console.Out.Flush();
            return null;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (ctReader == null)
            {
                SynchronizationContext uiContext = SynchronizationContext.Current;
                ctReader = new Thread(delegate ()
                {
                    string strLine;
                    while ((strLine = Console.In.ReadLine()) != null)
                    {
                        string strRequest = strLine;
                        uiContext.Post(delegate (object state)
                        {
                            if (FlashCall != null)
                            {
                                FlashCall(this, new _IShockwaveFlashEvents_FlashCallEvent(strRequest));
                            }
                        }, null);
                    }
                });
                ctReader.IsBackground = true;
                ctReader.Start();
            }
        }
    }
}
