namespace Artnetominator.Controls {
  using System.Windows.Controls;

  /// <summary>
  /// Covers the window while the server has errors and shows what went wrong.
  /// </summary>
  public partial class ErrorControl : UserControl {
    public ErrorControl() {
      this.InitializeComponent();
    }

    public void setDetails(string details) {
      this.detailsBox.Text = details;
    }
  }
}
