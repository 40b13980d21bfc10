/*
 * Status-bar item that shows four plain string properties through bindings to itself.
 */
using System.Windows.Controls; 

namespace MIVELIA.TKD.UI.Controls
{
    public partial class DarkStatus : UserControl
    {
        public string Toc { get; set; }
        public string TextString { get; set; }
        public string ShortCut { get; set; }
        public string Extra { get; set; }
         
        public DarkStatus()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        /// <summary>
        /// The properties raise no change notification, so Set clears DataContext and restores it
        /// to force every binding to read them again. It returns this so calls can be chained.
        /// </summary>
        public DarkStatus Set(string toc, string text, string shortCut, string extra = null)
        {
            Toc = toc; TextString = text; ShortCut = shortCut; Extra = extra;
            this.DataContext = null;
            this.DataContext = this;
            return this;
        } 
    }
}
