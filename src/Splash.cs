/*
 * Builds a borderless, topmost start window in code and shows it, then pumps the dispatcher so it
 * paints before the caller continues starting up. The caller reports progress through Melde and
 * finally calls Bereit, optionally handing over the main window. The splash stays visible for at
 * least MindestensMs from the moment it was shown, then fades out over 220 ms, closes, and only
 * then shows the held main window. A click or Escape before Bereit only hides the splash; after
 * Bereit it starts the fade at once. The window field is null before Show and after closing, which
 * turns every public method into a no-op.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Reflection;

namespace RalveNex
{
	// Der Startbildschirm. Bleibt mindestens MindestensMs sichtbar und gibt danach das Hauptfenster frei.
	public sealed class Splash
	{
		/// <summary>
		/// The brushes are parsed once from hex. The card border later casts Rot and Linie back to
		/// SolidColorBrush to read their colors, so these two must stay plain solid hex colors.
		/// </summary>
		static readonly Brush Papier = B("#F6F4EF");
		static readonly Brush Papier2 = B("#ECE9E1");
		static readonly Brush Karte = B("#FCFBF7");
		static readonly Brush Tinte = B("#15181C");
		static readonly Brush Rot = B("#C81E14");
		static readonly Brush Linie = B("#D7D4CD");
		static readonly Brush Gedaempft = B("#4A5058");

		public const string Firma = "1.wien";
		public const string Strasse = "Beispielgasse 1";
		public const string Ort = "1000 Musterstadt";
		public const string Land = "Österreich";
		public const string Telefon = "+43 000 000 00 00";
		public const string Email = "info@mitara.example";
		public const string Uid = "ATU00000000";
		public const string Web = "mitara.example";
		public const string Gewerbe = "IT-Dienstleister, Webentwicklung";
		public const string Behoerde = "Magistrat der Stadt Wien, MA 63";

		public const string Rs1Start = "https://mitara.example/rs1-fernwartung/";
		public const string Rs1Preis = "€ 1,65 / angefangene Minute";

		/// <summary>
		/// This is also the duration of the progress-bar animation, so the bar reaches full width
		/// exactly when the minimum wait ends.
		/// </summary>
		const int MindestensMs = 3500;

		Window window;
		TextBlock status;
		/// <summary>
		/// Set to UTC right after window.Show; Bereit measures the elapsed visible time from it.
		/// </summary>
		DateTime shown;
		bool ready, closing;
		/// <summary>
		/// Holds the main window until the splash is gone; Zeigen clears it, so the main window is
		/// shown at most once.
		/// </summary>
		Window haupt;

		static Brush B(string hex)
		{
			return (Brush)new BrushConverter().ConvertFromString(hex);
		}

		/// <summary>
		/// Queues a Background-priority callback that ends a nested dispatcher frame, then runs
		/// that frame. Background ranks below Render and Loaded, so layout and painting queued
		/// earlier run first, and the window updates even while the caller keeps the UI thread
		/// busy.
		/// </summary>
		static void Pump()
		{
			var frame = new DispatcherFrame();
			Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate { frame.Continue = false; }));
			Dispatcher.PushFrame(frame);
		}

		public void Show(byte[] logo)
		{
			// The combination of no window style, transparency and a transparent background lets
			// the rounded card and its shadow draw without a frame; the card's 16 px margin leaves
			// room for the shadow.
			window = new Window
			{
				Width = 580, Height = 400,
				WindowStyle = WindowStyle.None, AllowsTransparency = true,
				Background = Brushes.Transparent, ResizeMode = ResizeMode.NoResize,
				ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterScreen,
				Topmost = true, Opacity = 1,
				FontFamily = new FontFamily("Segoe UI"),
				Title = "1.ralveNex Studio"
			};

			var karte = new Border
			{
				Background = Karte,
				CornerRadius = new CornerRadius(14),
				Margin = new Thickness(16),
				BorderThickness = new Thickness(5, 1, 1, 1),
				Effect = new DropShadowEffect { BlurRadius = 26, ShadowDepth = 5, Opacity = .22, Color = Colors.Black }
			};
			// A gradient at angle 0 runs left to right, from red to the line color; together with
			// the 5 px left border this gives the card a red accent edge.
			karte.BorderBrush = new LinearGradientBrush(((SolidColorBrush)Rot).Color, ((SolidColorBrush)Linie).Color, 0);

			var grid = new Grid { Margin = new Thickness(30, 26, 30, 20) };
			// Five auto rows hold the header, progress, offer box, divider and footer. Row 2
			// becomes star-sized so the offer box takes the leftover height and, aligned to the
			// bottom, sits just above the divider.
			for (var i = 0; i < 5; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			grid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);

			var kopf = new StackPanel { Orientation = Orientation.Horizontal };
			// The logo is optional; any exception while building the image drops it, and the
			// splash shows without one.
			if (logo != null)
			{
				try
				{
					kopf.Children.Add(new Image
					{
						Source = Render.Bitmap(logo),
						Width = 76, Height = 76,
						VerticalAlignment = VerticalAlignment.Top,
						Margin = new Thickness(0, 2, 20, 0)
					});
				}
				catch { }
			}
			var titel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
			titel.Children.Add(new TextBlock
			{
				Text = "Label Studio",
				FontFamily = new FontFamily("Georgia"), FontSize = 33, Foreground = Tinte,
				Margin = new Thickness(0, 0, 0, 2)
			});
			titel.Children.Add(new TextBlock
			{
				Text = "SOFTWARE VON 1.WIEN",
				FontSize = 10, Foreground = Rot, FontWeight = FontWeights.SemiBold
			});
			titel.Children.Add(new TextBlock
			{
				Text = Language.L("Für alles, was ein Etikett braucht."),
				FontFamily = new FontFamily("Georgia"), FontSize = 14, Foreground = Gedaempft,
				Margin = new Thickness(0, 9, 0, 0)
			});
			kopf.Children.Add(titel);
			Grid.SetRow(kopf, 0);
			grid.Children.Add(kopf);

			var unten = new StackPanel { Margin = new Thickness(0, 22, 0, 0) };

			var schienenGrid = new Grid();
			schienenGrid.Children.Add(new Border { Height = 3, Background = Papier2, CornerRadius = new CornerRadius(2) });
			var balken = new Border { Height = 3, Background = Rot, CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
			schienenGrid.Children.Add(balken);
			unten.Children.Add(schienenGrid);

			status = new TextBlock { Text = Language.L("Wird vorbereitet …"), FontSize = 11, Foreground = Gedaempft, Margin = new Thickness(0, 9, 0, 0) };
			unten.Children.Add(status);

			Grid.SetRow(unten, 1);
			grid.Children.Add(unten);

			// The animation waits for Loaded because ActualWidth is 0 before layout. Width goes
			// from 0 to the full track width over MindestensMs with ease-out, so the bar moves
			// fast first and slows near the end; it is not tied to real progress.
			schienenGrid.Loaded += delegate
			{
				var anim = new DoubleAnimation(0, schienenGrid.ActualWidth, new Duration(TimeSpan.FromMilliseconds(MindestensMs)));
				anim.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
				balken.BeginAnimation(FrameworkElement.WidthProperty, anim);
			};

			// Hinweis auf die RS1-Fernwartung
			var rs1 = new Border
			{
				Background = Papier, BorderBrush = Linie, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9),
				Padding = new Thickness(16, 13, 16, 13), Margin = new Thickness(0, 24, 0, 0),
				Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Bottom,
				ToolTip = Language.L("Öffnet {0} im Browser.", Rs1Start)
			};
			var rs1zeile = new Grid();
			rs1zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			rs1zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			var punkt = new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(5), Background = Rot, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 6, 13, 0) };
			Grid.SetColumn(punkt, 0);
			rs1zeile.Children.Add(punkt);
			var rs1Text = new StackPanel();
			rs1Text.Children.Add(new TextBlock { Text = "Probleme am PC? RS1-Fernwartung.", FontFamily = new FontFamily("Georgia"), FontSize = 15, Foreground = Tinte });
			rs1Text.Children.Add(new TextBlock
			{
				Text = "Unser Techniker verbindet sich verschlüsselt mit deinem Bildschirm. Hilfe in Minuten, abgerechnet wie ein Taxameter.",
				FontSize = 11.5, Foreground = Gedaempft, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), LineHeight = 17
			});
			var rs1Zeile2 = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
			rs1Zeile2.Children.Add(new TextBlock { Text = Rs1Preis, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Tinte });
			rs1Zeile2.Children.Add(new TextBlock { Text = "   mitara.example/rs1-fernwartung  →", FontSize = 11.5, Foreground = Rot, FontWeight = FontWeights.SemiBold });
			rs1Text.Children.Add(rs1Zeile2);
			Grid.SetColumn(rs1Text, 1);
			rs1zeile.Children.Add(rs1Text);
			rs1.Child = rs1zeile;
			rs1.MouseEnter += delegate { rs1.Background = Papier2; rs1.BorderBrush = Rot; };
			rs1.MouseLeave += delegate { rs1.Background = Papier; rs1.BorderBrush = Linie; };
			// Marking the click handled keeps it from bubbling to the window's own handler, which
			// would call Fertig even when the browser failed to open and the status line is
			// showing that message.
			rs1.MouseLeftButtonUp += delegate(object sender, MouseButtonEventArgs e) { e.Handled = true; OeffneRs1(); };
			Grid.SetRow(rs1, 2);
			grid.Children.Add(rs1);

			var linie = new Border { Height = 1, Background = Linie, Margin = new Thickness(0, 18, 0, 10) };
			Grid.SetRow(linie, 3);
			grid.Children.Add(linie);

			var fuss = new DockPanel();
			var version = new TextBlock
			{
				Text = Language.L("Fassung {0}", Assembly.GetExecutingAssembly().GetName().Version.ToString(3)),
				FontSize = 10, Foreground = Gedaempft
			};
			// The version is docked right first, so it keeps its full width; the last child fills
			// the rest and is trimmed with an ellipsis.
			DockPanel.SetDock(version, Dock.Right);
			fuss.Children.Add(version);
			fuss.Children.Add(new TextBlock
			{
				Text = "1.wien · Beispielgasse 1, 1000 Musterstadt · +43 000 000 00 00 · info@mitara.example",
				FontSize = 10, Foreground = Gedaempft, TextTrimming = TextTrimming.CharacterEllipsis
			});
			Grid.SetRow(fuss, 4);
			grid.Children.Add(fuss);

			karte.Child = grid;
			window.Content = karte;

			// Any click or Escape goes to Fertig; whether that hides or closes the splash depends
			// on ready.
			window.MouseLeftButtonUp += delegate { Fertig(); };
			window.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) Fertig(); };

			window.Show();
			// The minimum display time counts from here. The final Pump makes the first paint
			// happen before Show returns.
			shown = DateTime.UtcNow;
			window.Opacity = 1;
			window.Activate();
			Pump();
		}

		void OeffneRs1()
		{
			// Process.Start with a URL opens it through the shell's default handler. The splash
			// moves on to Fertig only on success; on failure it stays open so the address in the
			// status line can be read.
			try { System.Diagnostics.Process.Start(Rs1Start); }
			catch
			{
				// Kein Browser verfügbar: Hinweis im Status statt Absturz.
				if (status != null) status.Text = Language.L("Der Browser ließ sich nicht öffnen. Bitte {0} von Hand aufrufen.", Rs1Start);
				return;
			}
			Fertig();
		}

		// Speichert den Startbildschirm als PNG-Datei.
		public void Capture(string path)
		{
			// Does nothing before Show or after closing. Pump first so pending text changes are
			// drawn. The card is measured and arranged at the full window size, for example
			// 580×400 px at 96 DPI, before rendering. Pbgra32 keeps the transparent corners and
			// shadow.
			if (window == null) return;
			Pump();
			var root = (FrameworkElement)window.Content;
			var w = (int)Math.Ceiling(window.Width);
			var h = (int)Math.Ceiling(window.Height);
			var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
			root.Measure(new System.Windows.Size(w, h));
			root.Arrange(new System.Windows.Rect(0, 0, w, h));
			bmp.Render(root);
			var png = new PngBitmapEncoder();
			png.Frames.Add(BitmapFrame.Create(bmp));
			using (var f = File.Create(path)) png.Save(f);
		}

		public void Melde(string text)
		{
			// Ignored once the splash is closed. Errors from pumping are swallowed, so progress
			// reporting never breaks startup.
			if (window == null || status == null) return;
			status.Text = text;
			try { Pump(); } catch { }
		}

		public void Bereit(Window hauptfenster)
		{
			haupt = hauptfenster;
			// Stores the main window to show after the splash closes, then runs the same readiness
			// logic as the parameterless overload.
			Bereit();
		}

		/// <summary>
		/// If the splash shows for 1200 ms before this call, the timer waits another 2300 ms and
		/// then calls Fertig; at 4000 ms Fertig runs at once. If the splash is already closed, the
		/// main window is shown directly.
		/// </summary>
		public void Bereit()
		{
			ready = true;
			if (window == null)
			{
				// Der Startbildschirm ist schon zu. Nur noch das Hauptfenster zeigen.
				Zeigen();
				return;
			}
			var gezeigt = (DateTime.UtcNow - shown).TotalMilliseconds;
			if (gezeigt >= MindestensMs) { Fertig(); return; }
			if (status != null) status.Text = Language.L("Bereit. Das Fenster öffnet gleich …");
			var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(MindestensMs - gezeigt) };
			timer.Tick += delegate { timer.Stop(); Fertig(); };
			timer.Start();
		}

		void Zeigen()
		{
			// Takes haupt and clears it before showing, so repeated calls show it only once. The
			// window is shown only if not yet visible and then activated to bring it to the front;
			// exceptions are ignored.
			if (haupt == null) return;
			var fenster = haupt;
			haupt = null;
			try
			{
				if (!fenster.IsVisible) fenster.Show();
				fenster.Activate();
			}
			catch { }
		}

		void Fertig()
		{
			if (window == null || closing) return;
			// Setting opacity to 0 hides the splash but keeps it open, so a later Bereit still
			// finds the window and runs the fade. That fade then goes from 0 to 0 over 220 ms
			// before closing.
			if (!ready)
			{
				// Klick oder Escape kam, bevor die Hauptapp fertig ist: den Schirm unsichtbar halten,
				// bis die Hauptapp Bereit meldet.
				window.Opacity = 0;
				return;
			}
			// Set before the fade starts, so further clicks or key presses during the 220 ms do
			// not start a second animation.
			closing = true;
			var anim = new DoubleAnimation(window.Opacity, 0, new Duration(TimeSpan.FromMilliseconds(220)));
			// Closing and clearing the window before Zeigen means the main window appears only
			// after the splash is gone.
			anim.Completed += delegate
			{
				try { if (window != null) window.Close(); } catch { }
				window = null;
				Zeigen();
			};
			window.BeginAnimation(UIElement.OpacityProperty, anim);
		}
	}
}
