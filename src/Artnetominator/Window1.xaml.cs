/*
 * Main window: sets a title with a randomly chosen quote, applies the ExpressionDark theme to the
 * whole application, and stops overallControl when the application exits.
 */
namespace Artnetominator {
	using System.Windows;
	using System;
	using WPF.Themes;

	public partial class Window1 : Window {
		public Window1() {
			this.InitializeComponent();
			this.Title = "The ArtNetominator - " + getQuote();
			ThemeManager.ApplyTheme(Application.Current, "ExpressionDark");
			// Hooked to the application Exit event rather than window closing, so stop runs as the
			// application shuts down.
			Application.Current.Exit += Current_Exit;
	    }

		private void Current_Exit(object sender, ExitEventArgs e) {
			this.overallControl.stop();
		}

		private string getQuote() {
			string[] quotes = new string[] {
				"Nice night for a walk.",
				"Your clothes - give them to me, now.",
				"Phased plasma rifle in the 40-watt range.",
				"I have prepared well for this fight.",
				"I have to stay functional until my mission is complete.",
				"Hasta la vista, baby.",
				"No problemo.",
				"Terminated.",
				"Why?",
				"I need a vacation.",
				"Let me try mine.",
			};
			// Next returns an index from 0 to the array length minus 1, so any quote can be
			// picked.
			return quotes[new System.Random().Next(quotes.Length)];
		}
	}
}
