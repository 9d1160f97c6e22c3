using System;
using System.Windows;
using System.Windows.Controls;

namespace Dropbox
{
  public class DropboxSignInView : UserControl,System.Windows.Markup.IComponentConnector
  {
    internal System.Windows.Controls.Button PART_SIGN_IN;
    internal System.Windows.Controls.Button PART_LINK_ACCOUNT;
    internal System.Windows.Controls.TextBlock AuthError;
    private bool _contentLoaded;
    public DropboxSignInView()
    {
      this.InitializeComponent();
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
      System.Uri resourceLocater = new System.Uri("/Dropbox;component/dropboxsigninview.xaml", System.UriKind.Relative);
      System.Windows.Application.LoadComponent(this, resourceLocater);
    }
    [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
    {
      switch (connectionId)
      {
        case 1:
          PART_SIGN_IN = ((System.Windows.Controls.Button)(target));
          return;
        case 2:
          PART_LINK_ACCOUNT = ((System.Windows.Controls.Button)(target));
          return;
        case 3:
          AuthError = ((System.Windows.Controls.TextBlock)(target));
          return;
      }
      this._contentLoaded = true;
    }
  }
}
