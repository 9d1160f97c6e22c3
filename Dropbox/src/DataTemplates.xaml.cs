using System.ComponentModel.Composition;
using System.Windows;

namespace Dropbox
{
    /// <summary>
    /// Interaction logic for DataTemplates.xaml
    /// </summary>
    [Export("DataTemplates", typeof(ResourceDictionary))]
    public class DataTemplates : ResourceDictionary, System.Windows.Markup.IComponentConnector
    {
        private bool _contentLoaded;

        public DataTemplates()
        {
            InitializeComponent();
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (this._contentLoaded)
            {
                return;
            }
            this._contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/Dropbox;component/datatemplates.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            this._contentLoaded = true;
        }
    }
}
