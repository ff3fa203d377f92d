/*
 * Builds and drives the launcher's whole visible surface: the home screen with the launch console,
 * account panel and announcements, a separate task bar, and the settings drawer with its pages.
 * The constructor builds everything once, and after that nearly all state comes from Refresh.
 * Refresh reads one controller.ShellSnapshot() and pushes it into every control; it runs on the
 * controller's ShellChanged event, on visibility changes and after most local actions. Width and
 * height changes are handled by AdaptHome, AdaptDrawer and AdaptTask, which move and resize the
 * already built elements. The client path is a draft held in the path TextBox until
 * ApplySettingsPath saves it. Leaving settings with an unsaved draft goes through
 * CanLeaveSettingsAsync, whose overlay dialog is resolved by FinishSettingsExit.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;


namespace SelreRa
{
	/// <summary>
	/// A Grid with the home ScrollViewer and the settings drawer as sibling children; ShowPage
	/// keeps exactly one of them visible. It implements IDisposable so the owner can detach it from
	/// the controller's ShellChanged event.
	/// </summary>
	internal sealed class LauncherSurface : Grid, IDisposable
	{
		/// <summary>
		/// Build order matters. BuildSettings ends in AdaptDrawer, which calls AdaptHome and reads
		/// commands["launch"], so BuildHome must run first. Refresh touches task-bar and settings
		/// controls, so BuildTask and BuildSettings must both precede the first Refresh.
		/// </summary>
		internal LauncherSurface(MainForm owner)
		{
			this.controller = owner;
			this.Background = LauncherSurface.Ground;
			this.home.Margin = new Thickness(0.0);
			this.home.MaxWidth = double.PositiveInfinity;
			this.scroll.Content = this.home;
			this.Children.Add(this.scroll);
			this.BuildHome();
			this.BuildSettings();
			this.BuildTask();
			// AdaptHome reads the scroll viewer's width and viewport height and measures the home
			// content, so a size change on either element triggers it again.
			this.home.SizeChanged += delegate
			{
				this.AdaptHome();
			};
			this.scroll.SizeChanged += delegate
			{
				this.AdaptHome();
			};
			this.SizeChanged += delegate
			{
				this.AdaptDrawer();
			};
			// Dispose removes this subscription; without that call the controller keeps the
			// surface alive and keeps refreshing it.
			this.controller.ShellChanged += this.Refresh;
			this.Refresh();
			// A second IsVisibleChanged handler, added in BuildSettings, resolves any pending exit
			// dialog when the surface is hidden; this one only re-syncs the controls.
			this.IsVisibleChanged += delegate
			{
				this.Refresh();
			};
		}

		/// <summary>
		/// Written only by ShowPage; AdaptDrawer uses it to pick the background and the async
		/// handlers use it to decide where focus returns.
		/// </summary>
		internal bool SettingsVisible { get; private set; }

		/// <summary>
		/// Whether the home page's launch command can be used now; the workspace enables its own
		/// lobby and refresh entries by it.
		/// </summary>
		internal bool ActionsUsable
		{
			get { return this.commands["launch"].IsEnabled; }
		}

		/// <summary>
		/// Called by the workspace once it may leave settings: a pending leave prompt is resolved as
		/// leave and the drawer closes.
		/// </summary>
		internal void CloseExpandedSettings()
		{
			this.FinishSettingsExit(true);
			this.ShowPage(false);
		}

		/// <summary>
		/// The workspace's return to the launcher after settings: the home page is shown whichever
		/// launcher page the workspace names.
		/// </summary>
		internal void ActivatePage(int page)
		{
			this.ShowPage(false);
		}

		/// <summary>
		/// Raised only by Escape inside the settings drawer, and only when a handler is attached;
		/// with no handler the key is left unhandled.
		/// </summary>
		internal event Action CloseSettingsRequested;

		/// <summary>
		/// Returns the unsaved text as typed, which can differ from the snapshot's applied Path
		/// until ApplySettingsPath succeeds.
		/// </summary>
		internal string DraftPath
		{
			get
			{
				return this.path.Text;
			}
		}

		/// <summary>
		/// An indeterminate (null) check state counts as false.
		/// </summary>
		internal bool DraftMinimize
		{
			get
			{
				bool? flag = this.minimize.IsChecked;
				return flag.GetValueOrDefault() && flag != null;
			}
		}

		/// <summary>
		/// Parses a hex colour string with BrushConverter and freezes the brush, so one instance
		/// can be shared by the static palette and many elements. A string that is not a colour
		/// makes the conversion throw, and a non-solid result makes the cast throw.
		/// </summary>
		private static Brush Brush(string hex)
		{
			SolidColorBrush solidColorBrush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
			solidColorBrush.Freeze();
			return solidColorBrush;
		}

		/// <summary>
		/// Shared factory for labels: wrapping on, vertically centred, and SemiBold only when bold
		/// is set.
		/// </summary>
		private static TextBlock Text(string value, double size, Brush color, bool bold = false)
		{
			return new TextBlock
			{
				Text = value,
				FontSize = size,
				Foreground = color,
				FontWeight = (bold ? FontWeights.SemiBold : FontWeights.Normal),
				TextWrapping = TextWrapping.Wrap,
				VerticalAlignment = VerticalAlignment.Center
			};
		}

		/// <summary>
		/// Creates a home command button whose click forwards the id to controller.ShellCommand,
		/// and registers it under that id. The indexer assignment overwrites any earlier button
		/// with the same id; SettingsCommand does the opposite and keeps the first one.
		/// </summary>
		private Button Command(string id, string label)
		{
			Button button = new Button
			{
				MinHeight = 40.0,
				Padding = new Thickness(14.0, 8.0, 14.0, 8.0),
				HorizontalAlignment = HorizontalAlignment.Left
			};
			LauncherSurface.SetIconText(button, LauncherSurface.CommandIcon(id), L.T(label));
			AutomationProperties.SetName(button, L.T(label));
			button.Click += delegate
			{
				this.controller.ShellCommand(id);
			};
			this.commands[id] = button;
			return button;
		}

		/// <summary>
		/// Maps a command id to a glyph key. For example "logs" gives "document", "website" gives
		/// "link", and any unlisted id such as "lobby" or "error" falls through to "help".
		/// </summary>
		private static string CommandIcon(string id)
		{
			if (!(id == "launch"))
			{
				if (!(id == "refresh") && !(id == "updates"))
				{
					if (!(id == "notes") && !(id == "logs") && !(id == "diagnostics"))
					{
						if (!(id == "workshop") && !(id == "website"))
						{
							if (id == "downloads")
							{
								return "download";
							}
							if (id == "folder")
							{
								return "folder";
							}
							if (id == "recover")
							{
								return "steam";
							}
							if (id == "invite")
							{
								return "user";
							}
							return "help";
						}
						return "link";
					}
					return "document";
				}
				return "refresh";
			}
			return "steam";
		}

		/// <summary>
		/// Builds the icon-plus-text content once and marks its grid with a Tag, so later calls
		/// (Refresh calls this on every snapshot) only replace the text. The glyph is chosen on the
		/// first call for a button; later calls with a different key change only the label.
		/// </summary>
		private static void SetIconText(Button button, string key, string label)
		{
			Grid grid = button.Content as Grid;
			if (grid == null || !object.Equals(grid.Tag, "launcher-icon-content"))
			{
				grid = new Grid
				{
					VerticalAlignment = VerticalAlignment.Center,
					Tag = "launcher-icon-content"
				};
				grid.ColumnDefinitions.Add(new ColumnDefinition
				{
					Width = GridLength.Auto
				});
				grid.ColumnDefinitions.Add(new ColumnDefinition());
				// The icon brush is bound to the button's Foreground colour, so the glyph follows
				// whatever colour the button style applies in each state.
				SolidColorBrush solidColorBrush = new SolidColorBrush();
				BindingOperations.SetBinding(solidColorBrush, SolidColorBrush.ColorProperty, new Binding("Foreground.Color")
				{
					Source = button
				});
				// Only the "play" key gets a 24-unit path scaled into a 20-pixel Viewbox; every
				// other key comes from LauncherGlyphs.Create at 17 pixels.
				FrameworkElement frameworkElement = (key == "play") ? new Viewbox
				{
					Width = 20.0,
					Height = 20.0,
					Child = new Path
					{
						Width = 24.0,
						Height = 24.0,
						Data = Geometry.Parse(LauncherGlyphs.GeometryFor("play")),
						Fill = solidColorBrush
					}
				} : LauncherGlyphs.Create(key, 17.0, solidColorBrush);
				frameworkElement.Margin = new Thickness(0.0, 0.0, 9.0, 0.0);
				frameworkElement.VerticalAlignment = VerticalAlignment.Center;
				grid.Children.Add(frameworkElement);
				TextBlock textBlock = new TextBlock
				{
					VerticalAlignment = VerticalAlignment.Center,
					TextWrapping = TextWrapping.Wrap,
					TextAlignment = TextAlignment.Center
				};
				Grid.SetColumn(textBlock, 1);
				grid.Children.Add(textBlock);
				button.Content = grid;
			}
			((TextBlock)grid.Children[1]).Text = ((key == "play") ? (label ?? "").TrimEnd(new char[]
			{
				' ',
				'→'
			}) : label);
			// Just before this, the label was written into the grid's second child. For the "play"
			// key, trailing spaces and arrows are trimmed first, so "Play →" shows as "Play". A
			// null label becomes an empty name.
			AutomationProperties.SetName(button, label ?? "");
		}

		/// <summary>
		/// Lays out the home page. launchConsole has two star columns holding the arena backdrop
		/// and the launchZone overlay. launchZone holds launchRail, whose three rows are the title
		/// (row 0), the dock with account and launch controls (row 1) and the environment strip
		/// (row 2). announcementZone is stacked below the console in the home StackPanel.
		/// </summary>
		private void BuildHome()
		{
			this.launchConsole = new Grid
			{
				Background = LauncherSurface.Ground,
				ClipToBounds = true
			};
			this.launchConsole.ColumnDefinitions.Add(new ColumnDefinition());
			this.launchConsole.ColumnDefinitions.Add(new ColumnDefinition());
			this.arena = new Grid
			{
				MinHeight = 520.0,
				ClipToBounds = true
			};
			// A missing resource leaves the arena without a background and changes nothing else.
			// OnLoad caching reads the whole image during EndInit, which is why the stream can be
			// disposed straight afterwards.
			System.IO.Stream sceneStream = typeof(LauncherSurface).Assembly.GetManifestResourceStream("SelreRa.Desktop.LodScene.png");
			try
			{
				if (sceneStream != null)
				{
					BitmapImage bitmapImage = new BitmapImage();
					bitmapImage.BeginInit();
					bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
					bitmapImage.StreamSource = sceneStream;
					bitmapImage.EndInit();
					bitmapImage.Freeze();
					this.arena.Background = new ImageBrush(bitmapImage)
					{
						Stretch = Stretch.UniformToFill,
						AlignmentX = AlignmentX.Center,
						AlignmentY = AlignmentY.Top
					};
				}
			}
			finally
			{
				if (sceneStream != null)
				{
					sceneStream.Dispose();
				}
			}
			Grid.SetColumnSpan(this.arena, 2);
			// Kept in a field because AdaptHome rewrites the offsets and colours of stops 1 to 3
			// on every pass, so the order of these four stops must stay as added.
			LinearGradientBrush linearGradientBrush = this.homeShade = new LinearGradientBrush
			{
				StartPoint = new Point(0.0, 0.5),
				EndPoint = new Point(1.0, 0.5)
			};
			linearGradientBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 10, 16, 23), 0.0));
			linearGradientBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 7, 10, 14), 0.34));
			linearGradientBrush.GradientStops.Add(new GradientStop(Color.FromArgb(235, 7, 10, 14), 0.65));
			linearGradientBrush.GradientStops.Add(new GradientStop(Color.FromArgb(248, 7, 10, 14), 1.0));
			this.arena.Children.Add(new Border
			{
				Background = linearGradientBrush
			});
			// A second, vertical gradient darkens the lower part of the backdrop behind the launch
			// dock.
			LinearGradientBrush lowerShade = new LinearGradientBrush
			{
				StartPoint = new Point(0.5, 0.0),
				EndPoint = new Point(0.5, 1.0)
			};
			lowerShade.GradientStops.Add(new GradientStop(Color.FromArgb(0, 7, 10, 14), 0.35));
			lowerShade.GradientStops.Add(new GradientStop(Color.FromArgb(170, 7, 10, 14), 0.75));
			lowerShade.GradientStops.Add(new GradientStop(Color.FromArgb(245, 7, 10, 14), 1.0));
			this.arena.Children.Add(new Border
			{
				Background = lowerShade
			});
			this.launchConsole.Children.Add(this.arena);
			this.launchLead = new StackPanel();
			this.launchRail = new Grid
			{
				Margin = new Thickness(0.0)
			};
			this.launchRail.RowDefinitions.Add(new RowDefinition
			{
				Height = GridLength.Auto
			});
			this.launchRail.RowDefinitions.Add(new RowDefinition
			{
				Height = GridLength.Auto
			});
			this.launchRail.RowDefinitions.Add(new RowDefinition
			{
				Height = GridLength.Auto
			});
			// The dock sits in rail row 1 and wraps launchLead, which collects the identity/launch
			// grid, the consequence and state lines and the recovery buttons.
			this.launchDock = new Border
			{
				Child = this.launchLead,
				Background = LauncherSurface.Brush("#EF191E24"),
				CornerRadius = new CornerRadius(16.0),
				Padding = new Thickness(24.0),
				Margin = new Thickness(0.0, 24.0, 0.0, 0.0)
			};
			Grid.SetRow(this.launchDock, 1);
			this.launchRail.Children.Add(this.launchDock);
			DockPanel dockPanel = new DockPanel
			{
				LastChildFill = true
			};
			// This refresh command is built here but placed in column 2 of accountPanel further
			// down, not in the title row's DockPanel.
			Button refreshButton = this.Command("refresh", "重新检测");
			refreshButton.Style = ModernControls.QuietButtonStyle();
			refreshButton.FontSize = 12.0;
			refreshButton.Padding = new Thickness(8.0, 6.0, 8.0, 6.0);
			refreshButton.VerticalAlignment = VerticalAlignment.Center;
			refreshButton.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
			StackPanel stackPanel = new StackPanel
			{
				HorizontalAlignment = HorizontalAlignment.Left
			};
			// Height and width are left unset here; AdaptHome sizes the image to 352×96 or 276×76.
			this.launchTitle = new Image
			{
				Stretch = Stretch.Uniform,
				HorizontalAlignment = HorizontalAlignment.Left
			};
			System.IO.Stream wordmarkStream = typeof(LauncherSurface).Assembly.GetManifestResourceStream("SelreRa.LauncherWordmark.png");
			try
			{
				if (wordmarkStream != null)
				{
					BitmapImage wordmark = new BitmapImage();
					wordmark.BeginInit();
					wordmark.CacheOption = BitmapCacheOption.OnLoad;
					wordmark.StreamSource = wordmarkStream;
					wordmark.EndInit();
					wordmark.Freeze();
					this.launchTitle.Source = wordmark;
				}
			}
			finally
			{
				if (wordmarkStream != null)
				{
					wordmarkStream.Dispose();
				}
			}
			AutomationProperties.SetName(this.launchTitle, "SelreRa");
			this.launchTitle.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);
			stackPanel.Children.Add(this.launchTitle);
			this.launchSubtitle = LauncherSurface.Text(L.T("技能自由组合"), 18.0, LauncherSurface.Gold, false);
			this.launchSubtitle.HorizontalAlignment = HorizontalAlignment.Left;
			this.launchSubtitle.Margin = new Thickness(0.0, 3.0, 0.0, 0.0);
			stackPanel.Children.Add(this.launchSubtitle);
			dockPanel.Children.Add(stackPanel);
			this.launchRail.Children.Add(dockPanel);
			// The account line is focusable so keyboard users can open its tooltip. The tooltip is
			// opened by hand on focus, closed on focus loss and closed when the line is hidden,
			// because a tooltip does not open from keyboard focus by itself.
			this.localAccount.Margin = new Thickness(0.0);
			this.localAccount.TextTrimming = TextTrimming.None;
			this.localAccount.TextWrapping = TextWrapping.Wrap;
			this.localAccount.Focusable = true;
			ModernControls.ConfigureText(this.accountTip);
			this.localAccount.ToolTip = this.accountTip;
			this.localAccount.GotKeyboardFocus += delegate
			{
				this.accountTip.PlacementTarget = this.localAccount;
				this.accountTip.IsOpen = true;
			};
			this.localAccount.LostKeyboardFocus += delegate
			{
				this.accountTip.IsOpen = false;
			};
			this.localAccount.IsVisibleChanged += delegate
			{
				if (!this.localAccount.IsVisible)
				{
					this.accountTip.IsOpen = false;
				}
			};
			this.accountNotice.Margin = new Thickness(0.0, 6.0, 0.0, 0.0);
			this.accountNotice.TextWrapping = TextWrapping.Wrap;
			// Three columns (icon, text, refresh button) and two rows; the account recovery button
			// goes in row 1 under the text column.
			this.accountPanel.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = GridLength.Auto
			});
			this.accountPanel.ColumnDefinitions.Add(new ColumnDefinition());
			this.accountPanel.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = GridLength.Auto
			});
			this.accountPanel.RowDefinitions.Add(new RowDefinition
			{
				Height = GridLength.Auto
			});
			this.accountPanel.RowDefinitions.Add(new RowDefinition
			{
				Height = GridLength.Auto
			});
			FrameworkElement frameworkElement = LauncherGlyphs.Create("user", 20.0, LauncherSurface.Gold);
			frameworkElement.VerticalAlignment = VerticalAlignment.Center;
			frameworkElement.Margin = new Thickness(0.0, 0.0, 10.0, 0.0);
			this.accountPanel.Children.Add(frameworkElement);
			Grid.SetColumn(refreshButton, 2);
			this.accountPanel.Children.Add(refreshButton);
			this.accountWords = new StackPanel();
			this.accountWords.Children.Add(this.localAccount);
			this.accountWords.Children.Add(this.accountNotice);
			Grid.SetColumn(this.accountWords, 1);
			this.accountPanel.Children.Add(this.accountWords);
			Grid.SetRow(this.accountRecovery, 1);
			Grid.SetColumn(this.accountRecovery, 1);
			this.accountPanel.Children.Add(this.accountRecovery);
			// The action is read at click time, and the busy flag blocks a second run while the
			// first is awaited. The finally block clears the flag and recomputes the enabled state
			// from a fresh snapshot even if the action throws.
			this.accountRecovery.Click += async delegate
			{
				Func<Task> action = this.accountRecoveryAction;
				if (action == null || this.accountRecoveryBusy)
				{
					return;
				}
				this.accountRecoveryBusy = true;
				this.accountRecovery.IsEnabled = false;
				try
				{
					await action();
				}
				finally
				{
					this.accountRecoveryBusy = false;
					this.UpdateAccountRecovery(this.controller.ShellSnapshot());
				}
			};
			// A 2×2 grid. In wide layouts the launch button sits beside the account panel; in
			// narrow layouts AdaptHome moves it below, into row 1.
			this.identityLaunch = new Grid
			{
				Margin = new Thickness(0.0, 24.0, 0.0, 0.0)
			};
			this.identityLaunch.ColumnDefinitions.Add(new ColumnDefinition());
			this.identityLaunch.ColumnDefinitions.Add(new ColumnDefinition());
			this.identityLaunch.RowDefinitions.Add(new RowDefinition
			{
				Height = GridLength.Auto
			});
			this.identityLaunch.RowDefinitions.Add(new RowDefinition
			{
				Height = GridLength.Auto
			});
			this.identityLaunch.Children.Add(this.accountPanel);
			// The launch command; Refresh later replaces its label, tooltip and enabled state from
			// the snapshot's Launch, Consequence and CanLaunch.
			Button launchButton = this.Command("launch", "进入游戏大厅");
			launchButton.Style = LauncherSurface.LaunchButtonStyle();
			launchButton.FontSize = 18.0;
			launchButton.FontWeight = FontWeights.SemiBold;
			launchButton.MinHeight = 56.0;
			launchButton.Width = 320.0;
			launchButton.HorizontalAlignment = HorizontalAlignment.Left;
			launchButton.VerticalAlignment = VerticalAlignment.Center;
			Grid.SetColumn(launchButton, 1);
			this.identityLaunch.Children.Add(launchButton);
			this.launchLead.Children.Add(this.identityLaunch);
			this.consequence.Margin = new Thickness(0.0, 10.0, 0.0, 0.0);
			this.consequence.Foreground = LauncherSurface.Brush("#AFBEC9");
			this.launchLead.Children.Add(this.consequence);
			// At most 60 pixels tall with an ellipsis, so a long status cannot push the launch
			// dock around.
			this.state.Margin = new Thickness(0.0, 12.0, 0.0, 0.0);
			this.state.MaxHeight = 60.0;
			this.state.TextTrimming = TextTrimming.CharacterEllipsis;
			this.launchLead.Children.Add(this.state);
			// Whether this panel shows is decided in UpdateAccountRecovery, and which of its
			// buttons show is decided in Refresh.
			this.recovery = new WrapPanel
			{
				Margin = new Thickness(0.0, 10.0, 0.0, 0.0)
			};
			// Not registered in commands. Its click opens the settings view and jumps straight to
			// the client page instead of sending a shell command.
			this.chooseClient = new Button
			{
				MinHeight = 40.0,
				BorderBrush = LauncherSurface.Gold
			};
			LauncherSurface.SetIconText(this.chooseClient, "folder", L.T("选择客户端"));
			this.chooseClient.Click += delegate
			{
				this.controller.ShowShell(true);
				this.SelectSettingsCategory("client");
			};
			this.recovery.Children.Add(this.chooseClient);
			this.recovery.Children.Add(this.Command("lobby", "游戏大厅"));
			this.recovery.Children.Add(this.Command("recover", "打开客户端"));
			this.recovery.Children.Add(this.Command("error", "错误详情"));
			this.launchLead.Children.Add(this.recovery);
			// Three equal columns. The labels array and the TextBlock array are parallel: index 0
			// is paired with the client line, 1 with the dota line and 2 with the map line, which
			// Refresh fills. The same index selects the badge in EnvironmentMark.
			this.environmentRows = new Grid();
			for (int i = 0; i < 3; i++)
			{
				this.environmentRows.ColumnDefinitions.Add(new ColumnDefinition());
			}
			string[] environmentLabels = new string[]
			{
				"Steam",
				"Dota 2",
				"SelreRa"
			};
			TextBlock[] environmentValues = new TextBlock[]
			{
				this.client,
				this.dota,
				this.map
			};
			for (int j = 0; j < 3; j++)
			{
				Grid grid = new Grid();
				grid.ColumnDefinitions.Add(new ColumnDefinition
				{
					Width = GridLength.Auto
				});
				grid.ColumnDefinitions.Add(new ColumnDefinition());
				FrameworkElement frameworkElement2 = this.EnvironmentMark(j);
				frameworkElement2.VerticalAlignment = VerticalAlignment.Center;
				frameworkElement2.Margin = new Thickness(0.0, 0.0, 10.0, 0.0);
				grid.Children.Add(frameworkElement2);
				StackPanel stackPanel2 = new StackPanel();
				stackPanel2.Children.Add(LauncherSurface.Text(environmentLabels[j], 13.0, LauncherSurface.Ink, false));
				environmentValues[j].FontSize = 12.0;
				environmentValues[j].Margin = new Thickness(0.0, 5.0, 0.0, 0.0);
				environmentValues[j].Foreground = LauncherSurface.Muted;
				stackPanel2.Children.Add(environmentValues[j]);
				Grid.SetColumn(stackPanel2, 1);
				grid.Children.Add(stackPanel2);
				// The first item gets no left padding so it lines up with the dock edge; AdaptHome
				// later overrides these paddings.
				Border border = new Border
				{
					Child = grid,
					Padding = new Thickness((double)((j == 0) ? 0 : 14), 0.0, 8.0, 0.0)
				};
				Grid.SetColumn(border, j);
				this.environmentItems.Add(border);
				this.environmentRows.Children.Add(border);
			}
			this.environmentZone = new Border
			{
				Child = this.environmentRows,
				Margin = new Thickness(24.0, 20.0, 24.0, 0.0)
			};
			Grid.SetRow(this.environmentZone, 2);
			this.launchRail.Children.Add(this.environmentZone);
			StackPanel stackPanel3 = new StackPanel();
			this.announcementTitle = LauncherSurface.Text("", 20.0, LauncherSurface.Ink, true);
			this.announcementTitle.LineHeight = 29.0;
			this.announcementTitle.Margin = new Thickness(0.0);
			stackPanel3.Children.Add(this.announcementTitle);
			this.noteMeta.Margin = new Thickness(0.0, 8.0, 0.0, 0.0);
			stackPanel3.Children.Add(this.noteMeta);
			this.note.FontSize = 13.0;
			this.note.Margin = new Thickness(0.0, 8.0, 0.0, 0.0);
			this.note.LineHeight = 21.0;
			stackPanel3.Children.Add(this.note);
			// The −8 left margin cancels the quiet buttons' 8-pixel inner padding, so their text
			// lines up with the announcement text above.
			WrapPanel wrapPanel = new WrapPanel
			{
				Margin = new Thickness(-8.0, 10.0, 0.0, 0.0)
			};
			Button notesButton = this.Command("notes", "公告全文");
			notesButton.Style = ModernControls.QuietButtonStyle();
			notesButton.Padding = new Thickness(8.0, 6.0, 8.0, 6.0);
			notesButton.MinHeight = 34.0;
			wrapPanel.Children.Add(notesButton);
			Button workshopButton = this.Command("workshop", "工坊原文");
			workshopButton.Style = ModernControls.QuietButtonStyle();
			workshopButton.Padding = new Thickness(8.0, 6.0, 8.0, 6.0);
			workshopButton.Margin = new Thickness(16.0, 0.0, 0.0, 0.0);
			workshopButton.MinHeight = 34.0;
			wrapPanel.Children.Add(workshopButton);
			stackPanel3.Children.Add(wrapPanel);
			// The margin, padding and title clamping set here are overridden by AdaptHome on its
			// first pass.
			this.announcementZone = new Border
			{
				Child = stackPanel3,
				Padding = new Thickness(0.0, 24.0, 0.0, 28.0),
				Margin = new Thickness(40.0, 0.0, 40.0, 0.0),
				MaxWidth = 1120.0,
				HorizontalAlignment = HorizontalAlignment.Stretch
			};
			// AdaptHome replaces this right-bottom placement with a centred, width-limited zone
			// and recomputed margins.
			this.launchZone = new Border
			{
				Child = this.launchRail,
				HorizontalAlignment = HorizontalAlignment.Right,
				VerticalAlignment = VerticalAlignment.Bottom,
				Margin = new Thickness(24.0, 96.0, 32.0, 32.0)
			};
			Grid.SetColumnSpan(this.launchZone, 2);
			this.launchConsole.Children.Add(this.launchZone);
			this.home.Children.Add(this.launchConsole);
			this.home.Children.Add(this.announcementZone);
		}

		/// <summary>
		/// Index 0 gives a round gradient badge with the steam glyph, index 1 a square badge with
		/// an inline path, and any other index the map badge.
		/// </summary>
		private FrameworkElement EnvironmentMark(int index)
		{
			Border border = new Border
			{
				Width = 36.0,
				Height = 36.0,
				CornerRadius = new CornerRadius((double)((index == 0) ? 18 : 7))
			};
			if (index == 0)
			{
				border.Background = new LinearGradientBrush(System.Windows.Media.Color.FromRgb(36, 72, 94), System.Windows.Media.Color.FromRgb(17, 34, 49), 90.0);
				border.Child = LauncherGlyphs.Create("steam", 23.0, LauncherSurface.Brush("#E5EDF3"));
			}
			else if (index == 1)
			{
				border.Background = LauncherSurface.Brush("#9D3E32");
				border.Child = new Viewbox
				{
					Width = 25.0,
					Height = 25.0,
					Child = new Path
					{
						Width = 24.0,
						Height = 24.0,
						Fill = LauncherSurface.Brush("#F3D4C4"),
						Data = Geometry.Parse("M3,2 L21,3 22,22 2,21 Z M5,5 L7,11 17,20 19,17 Z M14,5 L19,10 19,5 Z M5,14 L5,19 10,19 Z")
					}
				};
			}
			else
			{
				border.Background = LauncherSurface.Brush("#302C24");
				border.Child = LauncherGlyphs.Create("map", 23.0, LauncherSurface.Gold);
			}
			return border;
		}

		/// <summary>
		/// Returns until BuildHome has assigned launchZone, since the size and drawer handlers can
		/// call this before the home elements exist.
		/// </summary>
		private void AdaptHome()
		{
			if (this.launchZone == null)
			{
				return;
			}
			// The width is floored at 320. Below 900 counts as narrow and uses a 20-pixel gutter
			// instead of 40. For example, a width of 800 gives max(280, min(1120, 800 − 40)) =
			// 760; a width of 1600 gives min(1120, 1520) = 1120.
			double width = Math.Max(320.0, this.scroll.ActualWidth);
			bool narrow = width < 900.0;
			double gutter = (double)(narrow ? 20 : 40);
			this.launchConsole.ColumnDefinitions[0].Width = new GridLength(1.0, GridUnitType.Star);
			this.launchConsole.ColumnDefinitions[1].Width = new GridLength(1.0, GridUnitType.Star);
			this.launchConsole.MinHeight = 0.0;
			this.arena.MinHeight = 0.0;
			this.launchZone.Width = Math.Max(280.0, Math.Min(1120.0, width - gutter * 2.0));
			this.launchZone.HorizontalAlignment = HorizontalAlignment.Center;
			// A viewport shorter than 760 pixels counts as short. Narrow or short layouts shrink
			// the title image from 352×96 to 276×76 and reduce the top margin.
			bool shortViewport = this.scroll.ActualHeight < 760.0;
			this.launchZone.Margin = new Thickness(gutter, (double)(shortViewport ? 20 : 40), gutter, 20.0);
			this.launchTitle.Height = (double)((narrow || shortViewport) ? 76 : 96);
			this.launchTitle.Width = (double)((narrow || shortViewport) ? 276 : 352);
			this.launchDock.Padding = new Thickness((double)(narrow ? 18 : 24));
			this.launchDock.Margin = new Thickness(0.0, 20.0, 0.0, 0.0);
			this.identityLaunch.Margin = new Thickness(0.0);
			this.identityLaunch.ColumnDefinitions[0].Width = new GridLength(1.0, GridUnitType.Star);
			// In narrow layouts the second column collapses to zero and the launch button moves to
			// row 1, spanning both columns. Its width becomes min(320, zone − 36); a 760 zone
			// gives 320 and a 300 zone gives 264. Wide layouts use a fixed 300 with a 28-pixel
			// left gap.
			this.identityLaunch.ColumnDefinitions[1].Width = (narrow ? new GridLength(0.0) : GridLength.Auto);
			Grid.SetRow(this.commands["launch"], narrow ? 1 : 0);
			Grid.SetColumn(this.commands["launch"], narrow ? 0 : 1);
			Grid.SetColumnSpan(this.commands["launch"], narrow ? 2 : 1);
			this.commands["launch"].Width = (narrow ? Math.Min(320.0, this.launchZone.Width - 36.0) : 300.0);
			this.commands["launch"].Margin = new Thickness(narrow ? 0.0 : 28.0, (double)(narrow ? 18 : 0), 0.0, 0.0);
			Grid.SetColumnSpan(this.accountPanel, narrow ? 2 : 1);
			this.accountPanel.Background = Brushes.Transparent;
			this.accountPanel.Margin = new Thickness(0.0);
			this.environmentZone.Margin = new Thickness((double)(narrow ? 0 : 24), 20.0, (double)(narrow ? 0 : 24), 0.0);
			// The first environment item keeps no left padding; the others get 8 pixels in narrow
			// layouts and 24 in wide ones.
			for (int i = 0; i < this.environmentItems.Count; i++)
			{
				this.environmentItems[i].Padding = new Thickness((double)((i == 0) ? 0 : (narrow ? 8 : 24)), 0.0, 0.0, 0.0);
			}
			this.announcementZone.Margin = new Thickness(gutter, 0.0, gutter, 0.0);
			this.announcementZone.Padding = new Thickness(0.0, 16.0, 0.0, 16.0);
			// The announcement is clamped to two lines: the title to 48 pixels (two 24-pixel
			// lines) and the note to 42 (two 21-pixel lines), each ending in an ellipsis.
			this.announcementTitle.FontSize = 16.0;
			this.announcementTitle.LineHeight = 24.0;
			this.announcementTitle.MaxHeight = 48.0;
			this.announcementTitle.TextTrimming = TextTrimming.CharacterEllipsis;
			this.note.MaxHeight = 42.0;
			this.note.TextTrimming = TextTrimming.CharacterEllipsis;
			// Both parts are measured so the console can fill the viewport above the announcements
			// without ever being shorter than its own content. Console height = max(rail height +
			// zone top and bottom margins, viewport − announcement height); for example max(500 +
			// 60, 900 − 160) = 740.
			this.announcementZone.Measure(new Size(Math.Max(280.0, width - gutter * 2.0), double.PositiveInfinity));
			this.launchRail.Measure(new Size(this.launchZone.Width, double.PositiveInfinity));
			Size desiredSize = this.launchRail.DesiredSize;
			double railHeight = desiredSize.Height + this.launchZone.Margin.Top + this.launchZone.Margin.Bottom;
			// ViewportHeight is used when positive; otherwise ActualHeight, since the viewport is
			// still 0 before the scroll viewer's first layout.
			double viewportHeight = (this.scroll.ViewportHeight > 0.0) ? this.scroll.ViewportHeight : this.scroll.ActualHeight;
			this.launchConsole.Height = Math.Max(railHeight, viewportHeight - this.announcementZone.DesiredSize.Height);
			// Stops 1 to 3 are reset on every pass, so the shading set in BuildHome only holds
			// until the first AdaptHome.
			this.homeShade.GradientStops[1].Offset = 0.28;
			this.homeShade.GradientStops[2].Offset = 0.88;
			this.homeShade.GradientStops[2].Color = System.Windows.Media.Color.FromArgb(90, 7, 10, 14);
			this.homeShade.GradientStops[3].Color = System.Windows.Media.Color.FromArgb(160, 7, 10, 14);
		}

		private static Style LaunchButtonStyle()
		{
			return ModernControls.ButtonStyle(true);
		}

		/// <summary>
		/// TaskBar gets four auto rows: 0 for the launch result or progress text, 1 for the
		/// progress bar, 2 for the diagnostic status button and 3 for the support notice. This
		/// class never adds TaskBar to its own children; it is exposed as an internal field for
		/// another container to place.
		/// </summary>
		private void BuildTask()
		{
			for (int i = 0; i < 4; i++)
			{
				this.TaskBar.RowDefinitions.Add(new RowDefinition
				{
					Height = GridLength.Auto
				});
			}
			// Two columns and two rows; AdaptTask moves the action buttons between the right
			// column and a second row.
			this.launchTask = new Grid
			{
				Margin = new Thickness(24.0, 10.0, 24.0, 10.0)
			};
			this.launchTask.ColumnDefinitions.Add(new ColumnDefinition());
			this.launchTask.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = GridLength.Auto
			});
			this.launchTask.RowDefinitions.Add(new RowDefinition
			{
				Height = GridLength.Auto
			});
			this.launchTask.RowDefinitions.Add(new RowDefinition
			{
				Height = GridLength.Auto
			});
			this.taskCopy = new StackPanel
			{
				VerticalAlignment = VerticalAlignment.Center
			};
			this.taskTitle = LauncherSurface.Text("", 15.0, LauncherSurface.Ink, true);
			this.taskTitle.Margin = new Thickness(0.0, 0.0, 4.0, 4.0);
			this.taskCopy.Children.Add(this.taskTitle);
			// The message scrolls once it passes 112 pixels, so a long failure text cannot grow
			// the bar without limit.
			ScrollViewer scrollViewer = new ScrollViewer
			{
				Content = this.taskText,
				MaxHeight = 112.0,
				HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto
			};
			AutomationProperties.SetName(scrollViewer, L.T("启动结果与进度"));
			this.taskCopy.Children.Add(scrollViewer);
			this.launchTask.Children.Add(this.taskCopy);
			this.taskActions = new WrapPanel
			{
				VerticalAlignment = VerticalAlignment.Center
			};
			this.launchTask.Children.Add(this.taskActions);
			this.cancelTask = new Button
			{
				Content = L.T("取消当前操作"),
				MinHeight = 36.0,
				BorderBrush = LauncherSurface.Line
			};
			// Shares the "cancel" command with the map-repair cancel button in settings.
			this.cancelTask.Click += delegate
			{
				this.controller.ShellCommand("cancel");
			};
			this.taskActions.Children.Add(this.cancelTask);
			this.taskHome = new Button
			{
				Content = L.T("返回主页处理"),
				MinHeight = 36.0,
				BorderBrush = LauncherSurface.Line,
				Margin = new Thickness(0.0, 0.0, 8.0, 0.0)
			};
			// The result is dismissed first. Only when the parent is a RecordsWorkspace does the
			// handler also await its result home page.
			this.taskHome.Click += async delegate
			{
				this.controller.DismissLaunchResult();
				RecordsWorkspace recordsWorkspace = this.Parent as RecordsWorkspace;
				if (recordsWorkspace != null)
				{
					await recordsWorkspace.OpenResultHomeAsync();
				}
			};
			this.taskActions.Children.Add(this.taskHome);
			this.taskDismiss = new Button
			{
				Content = L.T("关闭启动结果"),
				MinHeight = 36.0,
				BorderBrush = LauncherSurface.Line
			};
			// Dismisses the result and, inside a RecordsWorkspace, hands focus back to the current
			// navigation item.
			this.taskDismiss.Click += delegate
			{
				this.controller.DismissLaunchResult();
				RecordsWorkspace recordsWorkspace = this.Parent as RecordsWorkspace;
				if (recordsWorkspace != null)
				{
					recordsWorkspace.FocusCurrentNavigation();
				}
			};
			this.taskActions.Children.Add(this.taskDismiss);
			this.launchTask.SizeChanged += delegate
			{
				this.AdaptTask();
			};
			this.TaskBar.Children.Add(this.launchTask);
			Grid.SetRow(this.progress, 1);
			this.TaskBar.Children.Add(this.progress);
			this.diagnosticStatus = new Button
			{
				HorizontalAlignment = HorizontalAlignment.Left,
				MinHeight = 36.0,
				Margin = new Thickness(24.0, 6.0, 24.0, 6.0)
			};
			// Passes the clicked button itself to OpenShellSupport.
			this.diagnosticStatus.Click += delegate
			{
				this.controller.OpenShellSupport(this.diagnosticStatus);
			};
			Grid.SetRow(this.diagnosticStatus, 2);
			this.TaskBar.Children.Add(this.diagnosticStatus);
			this.exportNotice = new DockPanel
			{
				Margin = new Thickness(24.0, 6.0, 24.0, 6.0)
			};
			Button button = new Button
			{
				Content = L.T("关闭提示"),
				MinHeight = 36.0
			};
			button.Click += delegate
			{
				this.controller.DismissSupportNotice();
			};
			DockPanel.SetDock(button, Dock.Right);
			this.exportNotice.Children.Add(button);
			this.exportNoticeText = LauncherSurface.Text("", 14.0, LauncherSurface.Ink, false);
			this.exportNoticeText.Margin = new Thickness(0.0, 0.0, 16.0, 0.0);
			this.exportNotice.Children.Add(this.exportNoticeText);
			Grid.SetRow(this.exportNotice, 3);
			this.TaskBar.Children.Add(this.exportNotice);
		}

		/// <summary>
		/// Below 1000 pixels the text spans both columns and the actions drop to row 1 under it
		/// with an 8-pixel gap; otherwise the actions sit in column 1 on the same row.
		/// </summary>
		private void AdaptTask()
		{
			bool narrow = this.launchTask.ActualWidth < 1000.0;
			Grid.SetColumnSpan(this.taskCopy, narrow ? 2 : 1);
			this.taskCopy.Margin = new Thickness(0.0, 0.0, (double)(narrow ? 0 : 24), 0.0);
			Grid.SetRow(this.taskActions, narrow ? 1 : 0);
			Grid.SetColumn(this.taskActions, narrow ? 0 : 1);
			Grid.SetColumnSpan(this.taskActions, narrow ? 2 : 1);
			this.taskActions.Margin = new Thickness(0.0, (double)(narrow ? 8 : 0), 0.0, 0.0);
		}

		/// <summary>
		/// Switching view always closes the account tooltip and drops any open notes panel. The
		/// entrance animation and scroll-to-top run only when the view actually changes, not on
		/// repeated calls. The path and minimize draft are reloaded from the snapshot only on the
		/// first visit or when resetDraft is set, so unsaved edits survive leaving and reopening
		/// settings.
		/// </summary>
		internal void ShowPage(bool settingsView, bool resetDraft = false)
		{
			this.accountTip.IsOpen = false;
			if (this.notesPanel != null)
			{
				this.Children.Remove(this.notesPanel);
				this.notesPanel = null;
			}
			this.scroll.Visibility = Visibility.Visible;
			bool viewChanged = this.SettingsVisible != settingsView;
			this.SettingsVisible = settingsView;
			this.scroll.Content = this.home;
			this.settingsDrawer.Visibility = (settingsView ? Visibility.Visible : Visibility.Collapsed);
			this.scroll.Visibility = (settingsView ? Visibility.Collapsed : Visibility.Visible);
			this.AdaptDrawer();
			if (settingsView)
			{
				if (viewChanged)
				{
					ModernControls.Enter(this.settingsDrawer);
					this.settingsScroll.ScrollToTop();
				}
				if (resetDraft || !this.draftInitialized)
				{
					this.draftInitialized = true;
					LauncherSnapshot launcherSnapshot = this.controller.ShellSnapshot();
					this.path.Text = (launcherSnapshot.Path ?? "");
					this.minimize.IsChecked = new bool?(launcherSnapshot.Minimize);
				}
			}
			else
			{
				this.scroll.ScrollToTop();
			}
			// A full Refresh runs after the swap so the newly visible view shows current data and
			// the drawer buttons match the reloaded draft.
			this.Refresh();
		}

		/// <summary>
		/// Does nothing while settings are shown or a notes panel is already open. It remembers the
		/// home scroll offset, hides the home scroll viewer and overlays a LauncherNotesPanel whose
		/// close callback is CloseNotes and whose reload callback is controller.RefreshLibraryNews.
		/// </summary>
		internal void ShowNotes(NotesResult notes)
		{
			if (this.SettingsVisible || this.notesPanel != null)
			{
				return;
			}
			this.accountTip.IsOpen = false;
			this.homeOffset = this.scroll.VerticalOffset;
			this.scroll.Visibility = Visibility.Collapsed;
			this.notesPanel = new LauncherNotesPanel(notes, new Action(this.CloseNotes), null, null, new Func<Task<NotesResult>>(this.controller.RefreshLibraryNews), null);
			this.Children.Add(this.notesPanel);
			this.Refresh();
		}

		/// <summary>
		/// UpdateLayout runs before focusing and restoring the offset, because the scroll viewer
		/// has just become visible and has no layout yet. Focus goes to the notes button if
		/// enabled, otherwise to the workshop button. commands["workshop"] is the home button,
		/// because SettingsCommand does not overwrite an existing id.
		/// </summary>
		private void CloseNotes()
		{
			if (this.notesPanel == null)
			{
				return;
			}
			this.Children.Remove(this.notesPanel);
			this.notesPanel = null;
			this.scroll.Visibility = Visibility.Visible;
			this.scroll.UpdateLayout();
			(this.commands["notes"].IsEnabled ? this.commands["notes"] : this.commands["workshop"]).Focus();
			this.scroll.ScrollToVerticalOffset(this.homeOffset);
			this.Refresh();
		}

		/// <summary>
		/// Marks the draft as initialised so the next ShowPage keeps these values unless resetDraft
		/// is passed.
		/// </summary>
		internal void RestoreDraft(string draft, bool minimizeAfter)
		{
			this.draftInitialized = true;
			this.path.Text = draft;
			this.minimize.IsChecked = new bool?(minimizeAfter);
		}

		/// <summary>
		/// The tooltip and automation name use the full text when given, otherwise the caption.
		/// accountChoosesClient is set only when actionLabel equals the same L.T string used for
		/// the chooseClient button. In that case the recovery button also requires CanConfigure,
		/// and the separate chooseClient button stays hidden. A null action hides the recovery
		/// button.
		/// </summary>
		internal void SetAccount(string caption, string detail, string full, string actionLabel, Func<Task> action)
		{
			this.accountTip.IsOpen = false;
			ColorEmoji.SetText(this.localAccount, caption, null);
			string text = string.IsNullOrEmpty(full) ? caption : full;
			((TextBlock)this.accountTip.Content).Text = text;
			AutomationProperties.SetName(this.localAccount, text);
			this.SetAccountNotice(detail);
			this.accountRecoveryAction = action;
			LauncherSurface.SetIconText(this.accountRecovery, "refresh", actionLabel);
			this.accountChoosesClient = (actionLabel == L.T("选择客户端"));
			AutomationProperties.SetName(this.accountRecovery, actionLabel ?? "");
			this.accountRecovery.Visibility = ((action == null) ? Visibility.Collapsed : Visibility.Visible);
			this.UpdateAccountRecovery(this.controller.ShellSnapshot());
		}

		/// <summary>
		/// A null or empty notice collapses the line, so no blank gap remains under the account
		/// caption.
		/// </summary>
		internal void SetAccountNotice(string text)
		{
			this.accountNotice.Text = text;
			this.accountNotice.Visibility = (string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible);
		}

		/// <summary>
		/// The recovery button is enabled only with an action, no run in progress and, when it acts
		/// as choose-client, CanConfigure. chooseClient shows only for a missing client when the
		/// recovery button is not already offering the same choice, so at most one of the two
		/// appears. The recovery panel shows when chooseClient is visible or the snapshot reports
		/// Recover or Failed.
		/// </summary>
		private void UpdateAccountRecovery(LauncherSnapshot data)
		{
			this.accountRecovery.IsEnabled = (this.accountRecoveryAction != null && !this.accountRecoveryBusy && (!this.accountChoosesClient || data.CanConfigure));
			this.chooseClient.Visibility = ((data.MissingClient && !this.accountChoosesClient) ? Visibility.Visible : Visibility.Collapsed);
			this.chooseClient.IsEnabled = data.CanConfigure;
			this.recovery.Visibility = (((this.chooseClient.Visibility == Visibility.Visible || data.Recover) || data.Failed) ? Visibility.Visible : Visibility.Collapsed);
		}

		/// <summary>
		/// The single sync point for the whole surface: one snapshot is read and written into the
		/// home, settings and task-bar controls, then AdaptHome runs because the text changes alter
		/// measured heights.
		/// </summary>
		internal void Refresh()
		{
			LauncherSnapshot launcherSnapshot = this.controller.ShellSnapshot();
			this.detectedClient.Text = (string.IsNullOrEmpty(launcherSnapshot.DetectedPath) ? launcherSnapshot.DetectedClient : L.F("已检测客户端：{0}", new object[]
			{
				launcherSnapshot.DetectedClient
			}));
			this.detectedPath.Text = (string.IsNullOrEmpty(launcherSnapshot.DetectedPath) ? "—" : launcherSnapshot.DetectedPath);
			AutomationProperties.SetName(this.detectedPath, this.detectedClient.Text + "\n" + this.detectedPath.Text);
			// True when the launch is idle and holds a result whose message equals Status. The
			// status line is then hidden (and settingsState skips it) because the task bar already
			// shows the same text.
			bool resultRepeatsStatus = !launcherSnapshot.Active && launcherSnapshot.HasResult && launcherSnapshot.Status == launcherSnapshot.ResultMessage;
			this.state.Text = launcherSnapshot.Status;
			this.state.Foreground = (launcherSnapshot.Failed ? LauncherSurface.Brush("#F39A91") : LauncherSurface.Muted);
			// The status line shows only while idle, when it would not repeat the result, and when
			// something needs attention: failure, launch blocked, missing client or an inspection
			// in progress.
			this.state.Visibility = (((!launcherSnapshot.Active && !resultRepeatsStatus) && (launcherSnapshot.Failed || !launcherSnapshot.CanLaunch || launcherSnapshot.MissingClient || launcherSnapshot.Inspecting)) ? Visibility.Visible : Visibility.Collapsed);
			// The label is replaced on every refresh. The "steam" glyph is fixed by the first
			// SetIconText call, so the "play" Viewbox branch is never taken for this button.
			LauncherSurface.SetIconText(this.commands["launch"], "steam", launcherSnapshot.Launch);
			this.commands["launch"].IsEnabled = launcherSnapshot.CanLaunch;
			this.commands["launch"].ToolTip = launcherSnapshot.Consequence;
			AutomationProperties.SetName(this.commands["launch"], launcherSnapshot.Launch);
			AutomationProperties.SetHelpText(this.commands["launch"], launcherSnapshot.Consequence);
			LauncherSurface.SetIconText(this.commands["recover"], "steam", launcherSnapshot.Recovery);
			this.commands["recover"].Visibility = (launcherSnapshot.Recover ? Visibility.Visible : Visibility.Collapsed);
			this.commands["error"].Visibility = (launcherSnapshot.Failed ? Visibility.Visible : Visibility.Collapsed);
			this.commands["refresh"].IsEnabled = launcherSnapshot.CanRefresh;
			this.commands["notes"].IsEnabled = launcherSnapshot.HasNews;
			this.UpdateAccountRecovery(launcherSnapshot);
			this.client.Text = launcherSnapshot.Client;
			this.dota.Text = launcherSnapshot.Dota;
			this.map.Text = launcherSnapshot.Map;
			this.consequence.Text = launcherSnapshot.Consequence;
			this.noteMeta.Text = launcherSnapshot.NewsMeta;
			// The first line of the news becomes the title and the rest the note. For
			// "Patch\r\nFixed X" the title is "Patch" (the \r trimmed) and the note is "Fixed X".
			// When the first newline is at position 0 or absent, or there is no news, the title
			// falls back to the fixed heading and the note gets the whole news text.
			int newlineIndex = launcherSnapshot.HasNews ? launcherSnapshot.News.IndexOf('\n') : -1;
			this.announcementTitle.Text = ((newlineIndex > 0) ? launcherSnapshot.News.Substring(0, newlineIndex).TrimEnd(new char[]
			{
				'\r'
			}) : L.T("公告与公开说明"));
			this.note.Text = ((newlineIndex > 0) ? launcherSnapshot.News.Substring(newlineIndex).TrimStart(new char[]
			{
				'\r',
				'\n'
			}) : launcherSnapshot.News);
			this.note.Visibility = ((this.note.Text.Length == 0) ? Visibility.Collapsed : Visibility.Visible);
			this.RefreshSettings(launcherSnapshot);
			// The settings status is blank while inspecting or repairing a map. Otherwise it shows
			// Status on a failure that is not a duplicate of the result, or when configuration is
			// locked, and is blank in every other case.
			this.settingsState.Text = ((launcherSnapshot.Inspecting || this.controller.RepairingMap) ? "" : ((launcherSnapshot.Failed && !resultRepeatsStatus) ? launcherSnapshot.Status : (launcherSnapshot.CanConfigure ? "" : launcherSnapshot.Status)));
			this.settingsState.Visibility = ((this.settingsState.Text == "") ? Visibility.Collapsed : Visibility.Visible);
			this.settingsState.Foreground = (launcherSnapshot.Failed ? LauncherSurface.Brush("#F39A91") : LauncherSurface.Muted);
			// diagnosticsVisible means a diagnostic upload is running or has left a result; resultPending means a
			// finished launch result is waiting to be dismissed.
			DiagnosticUploadController supportController = this.controller.SupportController;
			bool diagnosticsVisible = supportController != null && (supportController.Busy || supportController.Result != null);
			bool resultPending = !launcherSnapshot.Active && launcherSnapshot.HasResult;
			// The task bar shows while a launch is active, a result is pending, diagnostics have
			// something to show or a support notice is set. Within it, progress and cancel follow
			// Active, and the title and dismiss button follow the pending result.
			this.TaskBar.Visibility = (((launcherSnapshot.Active || resultPending) || diagnosticsVisible) || this.controller.SupportNotice != "") ? Visibility.Visible : Visibility.Collapsed;
			this.launchTask.Visibility = ((launcherSnapshot.Active || resultPending) ? Visibility.Visible : Visibility.Collapsed);
			this.progress.Visibility = (this.cancelTask.Visibility = (launcherSnapshot.Active ? Visibility.Visible : Visibility.Collapsed));
			this.taskTitle.Visibility = (this.taskDismiss.Visibility = (resultPending ? Visibility.Visible : Visibility.Collapsed));
			RecordsWorkspace recordsWorkspace = this.Parent as RecordsWorkspace;
			// The go-home button appears only for a failed result, and only when the parent is not
			// a RecordsWorkspace already showing its result home, unless the notes panel is
			// covering the page.
			this.taskHome.Visibility = (((resultPending && launcherSnapshot.ResultFailed) && (recordsWorkspace == null || !recordsWorkspace.ResultHomeVisible || this.notesPanel != null)) ? Visibility.Visible : Visibility.Collapsed);
			this.taskTitle.Text = launcherSnapshot.ResultTitle;
			this.taskTitle.Foreground = (launcherSnapshot.ResultFailed ? LauncherSurface.Brush("#F39A91") : LauncherSurface.Ink);
			this.diagnosticStatus.Visibility = (diagnosticsVisible ? Visibility.Visible : Visibility.Collapsed);
			// This is evaluated only when diagnosticsVisible holds, so supportController is non-null and either
			// Busy or Result is set. The non-busy branch can therefore read Result.Success: busy
			// gives the percentage, success gives the report code, and otherwise a failure text is
			// shown.
			this.diagnosticStatus.Content = (diagnosticsVisible ? (supportController.Busy ? L.F("正在上传诊断 · {0}%", new object[]
			{
				supportController.Progress
			}) : (supportController.Result.Success ? L.F("诊断报告 · {0}", new object[]
			{
				supportController.Result.Code
			}) : L.T("诊断上传未完成"))) : "");
			AutomationProperties.SetName(this.diagnosticStatus, Convert.ToString(this.diagnosticStatus.Content));
			this.diagnosticStatus.IsEnabled = this.controller.SupportActionsAllowed;
			this.exportNotice.Visibility = ((this.controller.SupportNotice == "") ? Visibility.Collapsed : Visibility.Visible);
			this.exportNoticeText.Text = L.T(this.controller.SupportNotice);
			// With a pending result: an optional stop-phase line followed by the result message.
			// While active, Status is shown alone when Phase is empty, equals Status or already
			// prefixes it; otherwise "Phase · Status". For example Phase "Download" with Status
			// "50%" gives "Download · 50%", while Status "Download · 50%" is left unchanged.
			this.taskText.Text = (resultPending ? ((string.IsNullOrEmpty(launcherSnapshot.ResultPhase) ? "" : (L.F("停止阶段：{0}", new object[]
			{
				launcherSnapshot.ResultPhase
			}) + "\n")) + launcherSnapshot.ResultMessage) : ((string.IsNullOrEmpty(launcherSnapshot.Phase) || launcherSnapshot.Status == launcherSnapshot.Phase || launcherSnapshot.Status.StartsWith(launcherSnapshot.Phase + " · ", StringComparison.Ordinal)) ? launcherSnapshot.Status : (launcherSnapshot.Phase + " · " + launcherSnapshot.Status)));
			AutomationProperties.SetName(this.taskText, this.taskText.Text);
			this.cancelTask.IsEnabled = launcherSnapshot.CanCancel;
			// A negative Percent switches to the indeterminate animation, and the value is clamped
			// to 0 so the bar never receives a negative number.
			this.progress.IsIndeterminate = launcherSnapshot.Percent < 0;
			this.progress.Value = (double)Math.Max(0, launcherSnapshot.Percent);
			this.AdaptHome();
		}

		/// <summary>
		/// Any open unsaved-path dialog is resolved as "stay" before the controller event is
		/// detached.
		/// </summary>
		public void Dispose()
		{
			this.FinishSettingsExit(false);
			this.accountTip.IsOpen = false;
			this.controller.ShellChanged -= this.Refresh;
		}

		/// <summary>
		/// Builds a themed button with icon and label but registers nothing in commands; callers
		/// attach their own handlers.
		/// </summary>
		private static Button SettingsButton(string label, string glyph, bool primary = false)
		{
			Button button = new Button
			{
				Style = ElectronDesktopTheme.Style(primary ? "PrimaryButton" : "Button")
			};
			LauncherSurface.SetIconText(button, glyph, L.T(label));
			return button;
		}

		/// <summary>
		/// "diagnostics" opens the support view anchored to this button; every other id goes to
		/// ShellCommand. An id that is already registered keeps its first button, so home buttons
		/// such as "workshop" win over their settings copies.
		/// </summary>
		private Button SettingsCommand(string command, string label, bool primary = false)
		{
			Button button = LauncherSurface.SettingsButton(label, LauncherSurface.CommandIcon(command), primary);
			button.Click += delegate
			{
				if (command == "diagnostics")
				{
					this.controller.OpenShellSupport(button);
					return;
				}
				this.controller.ShellCommand(command);
			};
			if (!this.commands.ContainsKey(command))
			{
				this.commands.Add(command, button);
			}
			return button;
		}

		private static Border SettingsGroup(UIElement content, Thickness padding)
		{
			return new Border
			{
				Child = content,
				Padding = padding,
				CornerRadius = new CornerRadius(8.0),
				Background = LauncherSurface.Brush("#292A30"),
				BorderBrush = LauncherSurface.Brush("#06FFFFFF"),
				BorderThickness = new Thickness(1.0),
				Margin = new Thickness(0.0, 0.0, 0.0, 22.0)
			};
		}

		/// <summary>
		/// Creates the navigation button and the page panel under the same id in settingsNavigation
		/// and settingsSections. SelectSettingsCategory relies on both dictionaries sharing keys. A
		/// repeated id makes Dictionary.Add throw.
		/// </summary>
		private StackPanel AddSettingsPage(string id, string caption, string glyph, Panel navigation)
		{
			Button button = LauncherSurface.SettingsButton(caption, glyph, false);
			button.Style = ElectronDesktopTheme.Style("SettingsNav");
			button.HorizontalContentAlignment = HorizontalAlignment.Left;
			button.Padding = new Thickness(12.0, 9.0, 12.0, 9.0);
			button.Margin = new Thickness(0.0, 0.0, 0.0, 6.0);
			button.MinHeight = 40.0;
			AutomationProperties.SetAutomationId(button, "settings-nav-" + id);
			button.Click += delegate
			{
				this.SelectSettingsCategory(id);
			};
			navigation.Children.Add(button);
			this.settingsNavigation.Add(id, button);
			StackPanel stackPanel = new StackPanel
			{
				MaxWidth = 760.0,
				HorizontalAlignment = HorizontalAlignment.Stretch
			};
			DockPanel dockPanel = new DockPanel
			{
				Margin = new Thickness(0.0, 0.0, 0.0, 24.0)
			};
			FrameworkElement frameworkElement = LauncherGlyphs.Create(glyph, 24.0, LauncherSurface.Brush("#C6B18C"));
			frameworkElement.Margin = new Thickness(0.0, 0.0, 12.0, 0.0);
			dockPanel.Children.Add(frameworkElement);
			dockPanel.Children.Add(LauncherSurface.Text(L.T(caption), 22.0, ElectronDesktopTheme.Ink, true));
			stackPanel.Children.Add(dockPanel);
			this.settingsSections.Add(id, stackPanel);
			this.settings.Children.Add(stackPanel);
			return stackPanel;
		}

		internal string SettingsCategory
		{
			get
			{
				return this.settingCategory;
			}
		}

		/// <summary>
		/// An unknown id is ignored and the current page is kept. Otherwise only that section stays
		/// visible, its nav button gets the selected style and the page scrolls to the top.
		/// </summary>
		internal void SelectSettingsCategory(string id)
		{
			if (!this.settingsSections.ContainsKey(id))
			{
				return;
			}
			this.settingCategory = id;
			foreach (KeyValuePair<string, StackPanel> keyValuePair in this.settingsSections)
			{
				bool selected = keyValuePair.Key == id;
				keyValuePair.Value.Visibility = (selected ? Visibility.Visible : Visibility.Collapsed);
				this.settingsNavigation[keyValuePair.Key].Style = ElectronDesktopTheme.Style(selected ? "SelectedSettingsNav" : "SettingsNav");
			}
			this.settingsScroll.ScrollToTop();
		}

		/// <summary>
		/// ReduceMotion is copied from the controller before any drawer is built or animated. The
		/// save bar is docked to the bottom before the scroll viewer is added, so the scroll
		/// viewer, as the last child, fills the rest. The order of the AddSettingsPage calls is the
		/// navigation order. settingsDrawer is assigned only after every page exists, which the
		/// path TextChanged guard relies on.
		/// </summary>
		private void BuildSettings()
		{
			ModernControls.ReduceMotion = this.controller.ShellReducedMotion;
			StackPanel stackPanel = new StackPanel
			{
				Margin = new Thickness(10.0, 18.0, 10.0, 18.0)
			};
			this.settingsFrame = new Grid
			{
				Background = LauncherSurface.Brush("#202126")
			};
			this.settingsNavigationWidth = new ColumnDefinition();
			this.settingsFrame.ColumnDefinitions.Add(this.settingsNavigationWidth);
			this.settingsFrame.ColumnDefinitions.Add(new ColumnDefinition());
			Border border = new Border
			{
				Background = LauncherSurface.Brush("#1C1D21"),
				BorderBrush = LauncherSurface.Brush("#08FFFFFF"),
				BorderThickness = new Thickness(0.0, 0.0, 1.0, 0.0),
				Child = stackPanel,
				CornerRadius = new CornerRadius(10.0, 0.0, 0.0, 10.0)
			};
			this.settingsFrame.Children.Add(border);
			DockPanel dockPanel = new DockPanel();
			Grid.SetColumn(dockPanel, 1);
			this.settingsFrame.Children.Add(dockPanel);
			this.BuildSettingsSavebar(dockPanel);
			this.settingsScroll = new ScrollViewer
			{
				Content = this.settings,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
			};
			dockPanel.Children.Add(this.settingsScroll);
			this.BuildGeneralSettings(this.AddSettingsPage("general", "常规", "sliders", stackPanel));
			this.BuildClientSettings(this.AddSettingsPage("client", "游戏客户端", "gamepad", stackPanel));
			this.BuildUpdateSettings(this.AddSettingsPage("updates", "客户端更新", "download", stackPanel));
			this.BuildDiagnosticSettings(this.AddSettingsPage("diagnostics", "帮助与诊断", "help", stackPanel));
			this.BuildAboutSettings(this.AddSettingsPage("about", "关于 CYMETIX", "language", stackPanel));
			this.settingsDrawer = new Border
			{
				Child = this.settingsFrame,
				Background = LauncherSurface.Brush("#202126"),
				MaxWidth = 1060.0,
				BorderBrush = LauncherSurface.Brush("#0CFFFFFF"),
				BorderThickness = new Thickness(1.0),
				CornerRadius = new CornerRadius(10.0),
				Margin = new Thickness(20.0, 0.0, 20.0, 20.0),
				Visibility = Visibility.Collapsed
			};
			this.settingsFrame.Background = Brushes.Transparent;
			ModernControls.ConfigureText(this.settingsDrawer);
			ModernControls.InstallScrollStyles(this.settingsDrawer.Resources);
			// Escape closes settings only when no inner control has already handled it and a
			// CloseSettingsRequested listener exists.
			this.settingsDrawer.KeyDown += (object sender, KeyEventArgs args) =>
			{
				if (args.Key != Key.Escape || args.Handled)
				{
					return;
				}
				Action action = this.CloseSettingsRequested;
				if (action == null)
				{
					return;
				}
				args.Handled = true;
				action();
			};
			// Records the last focused element inside the drawer so FinishSettingsExit can put
			// focus back after "continue editing".
			this.settingsDrawer.GotKeyboardFocus += delegate(object sender, KeyboardFocusChangedEventArgs e)
			{
				this.lastSettingsFocus = (e.NewFocus as FrameworkElement);
			};
			// Hiding the surface counts as choosing to stay, so a pending CanLeaveSettingsAsync
			// task never waits forever.
			this.IsVisibleChanged += delegate
			{
				if (!this.IsVisible)
				{
					this.FinishSettingsExit(false);
				}
			};
			this.Children.Add(this.settingsDrawer);
			// Shows the general page first, matching the initial value of settingCategory.
			this.SelectSettingsCategory("general");
			this.AdaptDrawer();
		}

		/// <summary>
		/// Measures the window when attached, otherwise the surface itself. At 1200 pixels or less
		/// it uses the compact drawer: 166-pixel navigation, 24-pixel page margin and hidden row
		/// icons. It also switches the surface background between the settings and home grounds and
		/// re-runs AdaptHome.
		/// </summary>
		private void AdaptDrawer()
		{
			if (this.settingsDrawer == null)
			{
				return;
			}
			bool compact = ((FrameworkElement)Window.GetWindow(this) ?? this).ActualWidth <= 1200.0;
			this.settingsNavigationWidth.Width = new GridLength((double)(compact ? 166 : 184));
			this.settings.Margin = (compact ? new Thickness(24.0) : new Thickness(32.0, 28.0, 32.0, 28.0));
			foreach (FrameworkElement frameworkElement in this.settingRowIcons)
			{
				frameworkElement.Visibility = (compact ? Visibility.Collapsed : Visibility.Visible);
			}
			this.Background = (this.SettingsVisible ? ElectronDesktopTheme.Ground : LauncherSurface.Ground);
			this.AdaptHome();
		}

		/// <summary>
		/// The control is docked right and added first so it claims its width before the label text
		/// fills the remainder; the glyph docks left. Glyphs are collected in settingRowIcons so
		/// AdaptDrawer can hide them in compact layouts.
		/// </summary>
		private FrameworkElement SettingsRow(string label, string hint, string glyph, FrameworkElement control)
		{
			DockPanel dockPanel = new DockPanel
			{
				Margin = new Thickness(16.0, 12.0, 16.0, 12.0),
				MinHeight = 36.0
			};
			if (control != null)
			{
				control.VerticalAlignment = VerticalAlignment.Center;
				control.Margin = new Thickness(14.0, 0.0, 0.0, 0.0);
				DockPanel.SetDock(control, Dock.Right);
				dockPanel.Children.Add(control);
			}
			if (!string.IsNullOrEmpty(glyph))
			{
				FrameworkElement frameworkElement = LauncherGlyphs.Create(glyph, 19.0, LauncherSurface.Brush("#C0BDC6"));
				this.settingRowIcons.Add(frameworkElement);
				frameworkElement.Margin = new Thickness(0.0, 0.0, 14.0, 0.0);
				dockPanel.Children.Add(frameworkElement);
			}
			StackPanel stackPanel = new StackPanel
			{
				VerticalAlignment = VerticalAlignment.Center
			};
			stackPanel.Children.Add(LauncherSurface.Text(L.T(label), 14.0, ElectronDesktopTheme.Ink, false));
			if (!string.IsNullOrEmpty(hint))
			{
				TextBlock textBlock = LauncherSurface.Text(L.T(hint), 12.0, ElectronDesktopTheme.Muted, false);
				textBlock.LineHeight = 20.0;
				textBlock.Margin = new Thickness(0.0, 5.0, 0.0, 0.0);
				stackPanel.Children.Add(textBlock);
			}
			dockPanel.Children.Add(stackPanel);
			return dockPanel;
		}

		private void BuildGeneralSettings(StackPanel panel)
		{
			TextBlock textBlock = LauncherSurface.Text(L.T("常规偏好会自动保存。客户端路径需单独应用。"), 12.0, ElectronDesktopTheme.Muted, false);
			textBlock.LineHeight = 20.0;
			textBlock.MaxWidth = 480.0;
			textBlock.HorizontalAlignment = HorizontalAlignment.Left;
			panel.Children.Add(textBlock);
			TextBlock textBlock2 = LauncherSurface.Text(L.T("语言与显示"), 12.0, ElectronDesktopTheme.Muted, false);
			textBlock2.Margin = new Thickness(0.0, 24.0, 0.0, 10.0);
			panel.Children.Add(textBlock2);
			// Items carry their language code in Tag, and SelectedValuePath reads it back as
			// SelectedValue. The codes array and the captions array are parallel.
			this.settingLanguage = new ComboBox
			{
				Style = ElectronDesktopTheme.Style("Select"),
				Width = 200.0,
				SelectedValuePath = "Tag"
			};
			AutomationProperties.SetName(this.settingLanguage, L.T("语言"));
			string[] languageCodes = new string[]
			{
				"auto",
				"zh",
				"en",
				"ru"
			};
			string[] languageCaptions = new string[]
			{
				L.T("自动检测"),
				"简体中文",
				"English",
				"Русский"
			};
			for (int i = 0; i < languageCodes.Length; i++)
			{
				this.settingLanguage.Items.Add(new ComboBoxItem
				{
					Tag = languageCodes[i],
					Content = languageCaptions[i]
				});
			}
			// The initial selection is set before the SelectionChanged handler is attached, so
			// building the list never triggers a language change. Later changes call ShellLanguage
			// only when the chosen code differs from the current preference.
			this.settingLanguage.SelectedValue = L.Normalize(this.controller.ShellPreferredLanguage);
			this.settingLanguage.SelectionChanged += delegate
			{
				string text = this.settingLanguage.SelectedValue as string;
				if (text != null && text != this.controller.ShellPreferredLanguage)
				{
					this.controller.ShellLanguage(text);
				}
			};
			panel.Children.Add(LauncherSurface.SettingsGroup(this.SettingsRow("语言", null, "language", this.settingLanguage), new Thickness(0.0)));
			TextBlock textBlock3 = LauncherSurface.Text(L.T("窗口与动效"), 12.0, ElectronDesktopTheme.Muted, false);
			textBlock3.Margin = new Thickness(0.0, 8.0, 0.0, 10.0);
			panel.Children.Add(textBlock3);
			StackPanel stackPanel = new StackPanel();
			this.minimize.Style = ElectronDesktopTheme.Style("SettingsSwitch");
			this.minimize.IsChecked = new bool?(this.controller.ShellSnapshot().Minimize);
			AutomationProperties.SetName(this.minimize, L.T("游戏启动后最小化窗口"));
			this.reducedMotion = new CheckBox
			{
				Style = ElectronDesktopTheme.Style("SettingsSwitch"),
				IsChecked = new bool?(this.controller.ShellReducedMotion)
			};
			AutomationProperties.SetName(this.reducedMotion, L.T("减少动态效果"));
			// Click fires only for user toggles, so SaveBehavior resetting IsChecked from
			// controller state does not call SaveBehavior again.
			this.minimize.Click += delegate
			{
				this.SaveBehavior();
			};
			this.reducedMotion.Click += delegate
			{
				this.SaveBehavior();
			};
			stackPanel.Children.Add(this.SettingsRow("游戏启动后最小化窗口", "提交进入游戏的请求后最小化启动器。", "minimize", this.minimize));
			stackPanel.Children.Add(new Border
			{
				Height = 1.0,
				Background = LauncherSurface.Brush("#0BFFFFFF")
			});
			stackPanel.Children.Add(this.SettingsRow("减少动态效果", "同时遵循系统的动画偏好。更改会立即保存到本机。", "switch", this.reducedMotion));
			panel.Children.Add(LauncherSurface.SettingsGroup(stackPanel, new Thickness(0.0)));
			this.settingFeedback = LauncherSurface.Text("", 12.0, ElectronDesktopTheme.Muted, false);
			panel.Children.Add(this.settingFeedback);
		}

		/// <summary>
		/// All three switches are sent together, a null state counting as false, and then reloaded
		/// from the controller. The switches show what was actually stored even when saving failed,
		/// and the feedback line reports success or failure. autoDiagnostics is created later in
		/// BuildDiagnosticSettings, but this method only runs from clicks after construction.
		/// </summary>
		private void SaveBehavior()
		{
			bool saved = this.controller.ShellSetBehavior(this.minimize.IsChecked.GetValueOrDefault() && this.minimize.IsChecked != null, this.reducedMotion.IsChecked.GetValueOrDefault() && this.reducedMotion.IsChecked != null, this.autoDiagnostics.IsChecked.GetValueOrDefault() && this.autoDiagnostics.IsChecked != null);
			this.minimize.IsChecked = new bool?(this.controller.ShellSnapshot().Minimize);
			this.reducedMotion.IsChecked = new bool?(this.controller.ShellReducedMotion);
			this.autoDiagnostics.IsChecked = new bool?(this.controller.ShellAutoDiagnostics);
			this.settingFeedback.Text = L.T(saved ? "偏好已保存。" : "无法保存偏好，请重试。");
			this.Refresh();
		}

		private void BuildClientSettings(StackPanel panel)
		{
			StackPanel stackPanel = new StackPanel();
			DockPanel dockPanel = new DockPanel();
			Border border = new Border
			{
				Width = 42.0,
				Height = 42.0,
				CornerRadius = new CornerRadius(8.0),
				Background = LauncherSurface.Brush("#06FFFFFF"),
				Margin = new Thickness(0.0, 0.0, 12.0, 0.0),
				Child = LauncherGlyphs.Create("gamepad", 24.0, LauncherSurface.Brush("#D5C09A"))
			};
			dockPanel.Children.Add(border);
			StackPanel stackPanel2 = new StackPanel
			{
				VerticalAlignment = VerticalAlignment.Center
			};
			this.detectedClient.FontSize = 17.0;
			this.detectedClient.Foreground = ElectronDesktopTheme.Ink;
			stackPanel2.Children.Add(this.detectedClient);
			this.detectedPath.FontSize = 11.0;
			this.detectedPath.Margin = new Thickness(0.0, 4.0, 0.0, 0.0);
			stackPanel2.Children.Add(this.detectedPath);
			dockPanel.Children.Add(stackPanel2);
			stackPanel.Children.Add(dockPanel);
			TextBlock textBlock = LauncherSurface.Text(L.T("留空自动检测。填写后只使用指定客户端，不会切换到其他安装。"), 12.0, ElectronDesktopTheme.Muted, false);
			textBlock.Margin = new Thickness(0.0, 16.0, 0.0, 14.0);
			stackPanel.Children.Add(textBlock);
			DockPanel dockPanel2 = new DockPanel();
			// Clearing the box leaves an empty draft; if the applied path is not empty this makes
			// the draft dirty and brings up the save bar.
			this.autoPath = LauncherSurface.SettingsIconButton("自动检测", "refresh");
			DockPanel.SetDock(this.autoPath, Dock.Right);
			dockPanel2.Children.Add(this.autoPath);
			this.autoPath.Click += delegate
			{
				this.path.Clear();
				this.path.Focus();
			};
			this.browse = LauncherSurface.SettingsIconButton("选择文件…", "folder");
			DockPanel.SetDock(this.browse, Dock.Right);
			dockPanel2.Children.Add(this.browse);
			// settingsPicking blocks a second dialog and, through Refresh and RefreshSettings,
			// disables the settings controls while the picker is open. The returned string
			// replaces the draft. Focus returns to the browse button only if it is still visible
			// and enabled, no exit dialog is pending and its window is active.
			this.browse.Click += async delegate
			{
				if (!this.settingsPicking)
				{
					this.settingsPicking = true;
					this.Refresh();
					try
					{
						this.path.Text = await this.controller.ShellBrowse(this.path.Text);
					}
					finally
					{
						this.settingsPicking = false;
						this.Refresh();
						Window window = Window.GetWindow(this.browse);
						if (this.browse.IsVisible && this.browse.IsEnabled && this.exitDecision == null && window != null && window.IsActive)
						{
							this.browse.Focus();
						}
					}
				}
			};
			// These settings-theme values replace the ones set in the path field's initializer.
			this.path.Style = ElectronDesktopTheme.Style("Input");
			this.path.Background = LauncherSurface.Brush("#1D1E23");
			this.path.BorderBrush = ElectronDesktopTheme.Line;
			this.path.Foreground = ElectronDesktopTheme.Ink;
			this.path.CaretBrush = ElectronDesktopTheme.Ink;
			this.path.Padding = new Thickness(12.0, 5.0, 12.0, 5.0);
			this.path.MinHeight = 40.0;
			this.path.FontSize = 13.0;
			this.path.MaxLength = 1024;
			this.path.ContextMenu = LauncherGlyphs.EditMenu(this.path);
			AutomationProperties.SetName(this.path, L.T("手动指定路径（可选）"));
			this.path.ToolTip = textBlock.Text;
			Grid grid = new Grid();
			grid.Children.Add(this.path);
			// An overlay hint shown only while the box is empty; it ignores hit testing so clicks
			// still reach the TextBox beneath it.
			TextBlock placeholder = LauncherSurface.Text(L.T("自动检测"), 13.0, ElectronDesktopTheme.Muted, false);
			placeholder.Margin = new Thickness(12.0, 0.0, 12.0, 0.0);
			placeholder.IsHitTestVisible = false;
			grid.Children.Add(placeholder);
			dockPanel2.Children.Add(grid);
			// Any edit clears the "invalid" marker so the red border goes away, and re-runs
			// RefreshSettings. The null check skips that during construction, before the pages
			// that RefreshSettings reads all exist.
			this.path.TextChanged += delegate
			{
				this.path.Tag = null;
				placeholder.Visibility = ((this.path.Text.Length == 0) ? Visibility.Visible : Visibility.Collapsed);
				if (this.settingsDrawer != null)
				{
					this.RefreshSettings(this.controller.ShellSnapshot());
				}
			};
			stackPanel.Children.Add(dockPanel2);
			DockPanel dockPanel3 = new DockPanel
			{
				Margin = new Thickness(0.0, 12.0, 0.0, 0.0)
			};
			this.openClient = LauncherSurface.SettingsButton("打开 Steam", "link", false);
			this.openClient.Click += delegate
			{
				this.controller.ShellOpenAppliedClient();
			};
			dockPanel3.Children.Add(this.openClient);
			TextBlock textBlock2 = LauncherSurface.Text(L.T("将打开已应用的客户端。请先应用路径更改。"), 11.0, ElectronDesktopTheme.Muted, false);
			textBlock2.Margin = new Thickness(12.0, 0.0, 0.0, 0.0);
			dockPanel3.Children.Add(textBlock2);
			stackPanel.Children.Add(new Border
			{
				BorderBrush = LauncherSurface.Brush("#0BFFFFFF"),
				BorderThickness = new Thickness(0.0, 1.0, 0.0, 0.0),
				Child = dockPanel3,
				Margin = new Thickness(0.0, 12.0, 0.0, 0.0)
			});
			panel.Children.Add(LauncherSurface.SettingsGroup(stackPanel, new Thickness(20.0, 16.0, 20.0, 16.0)));
			StackPanel stackPanel3 = new StackPanel();
			stackPanel3.Children.Add(this.SettingsRow("进入游戏前在线校验", "每次进入游戏前核对地图版本。无法确认时停止进入。", null, LauncherSurface.Text(L.T("始终开启"), 12.0, ElectronDesktopTheme.Radiant, false)));
			stackPanel3.Children.Add(new Border
			{
				Height = 1.0,
				Background = LauncherSurface.Brush("#0BFFFFFF")
			});
			// A separate button from the home commands["refresh"]; it sends the same command, but
			// RefreshSettings disables it while the path draft is dirty.
			this.inspectClient = LauncherSurface.SettingsButton("重新检测", "refresh", false);
			this.inspectClient.Click += delegate
			{
				this.controller.ShellCommand("refresh");
			};
			DockPanel dockPanel4 = new DockPanel
			{
				Margin = new Thickness(16.0, 12.0, 16.0, 12.0)
			};
			DockPanel.SetDock(this.inspectClient, Dock.Right);
			dockPanel4.Children.Add(this.inspectClient);
			StackPanel stackPanel4 = new StackPanel();
			stackPanel4.Children.Add(LauncherSurface.Text(L.T("地图版本"), 14.0, ElectronDesktopTheme.Ink, false));
			this.inspectedVersion = LauncherSurface.Text("", 12.0, ElectronDesktopTheme.Muted, false);
			stackPanel4.Children.Add(this.inspectedVersion);
			dockPanel4.Children.Add(stackPanel4);
			stackPanel3.Children.Add(dockPanel4);
			panel.Children.Add(LauncherSurface.SettingsGroup(stackPanel3, new Thickness(0.0)));
			WrapPanel wrapPanel = new WrapPanel();
			// BuildRepairSettings appends the repair button to this same tool row and then adds
			// the row to the page.
			wrapPanel.Children.Add(this.SettingsCommand("folder", "地图目录", false));
			wrapPanel.Children.Add(this.SettingsCommand("downloads", "下载", false));
			this.BuildRepairSettings(panel, wrapPanel);
			this.settingsState.Margin = new Thickness(0.0, 10.0, 0.0, 0.0);
			panel.Children.Add(this.settingsState);
		}

		/// <summary>
		/// Map repair is a two-step flow. The first click stores the repair account and the
		/// selected map (defaulting to "dota") and opens an inline confirmation. Confirming runs
		/// the repair with those stored values, and cancelling or any change in account, map or
		/// editability closes the confirmation again.
		/// </summary>
		private void BuildRepairSettings(StackPanel panel, WrapPanel tools)
		{
			this.repairMap = LauncherSurface.SettingsButton("修复地图", "refresh", false);
			tools.Children.Add(this.repairMap);
			panel.Children.Add(this.SettingsRow("地图文件", null, null, tools));
			this.repairConfirmation = new StackPanel
			{
				Margin = new Thickness(16.0, 0.0, 16.0, 12.0),
				Visibility = Visibility.Collapsed
			};
			this.repairIdentity = LauncherSurface.Text("", 13.0, ElectronDesktopTheme.Ink, false);
			this.repairConfirmation.Children.Add(this.repairIdentity);
			this.repairConfirmation.Children.Add(LauncherSurface.Text(L.T("修复将退出当前地图，联网校验并重新安装最新版地图文件，然后等待 Steam 确认安装。"), 12.0, ElectronDesktopTheme.Muted, false));
			WrapPanel wrapPanel = new WrapPanel
			{
				Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
			};
			Button button = LauncherSurface.SettingsButton("校验并重新安装", "refresh", true);
			Button back = LauncherSurface.SettingsButton("取消", "close", false);
			wrapPanel.Children.Add(button);
			wrapPanel.Children.Add(back);
			this.repairConfirmation.Children.Add(wrapPanel);
			panel.Children.Add(this.repairConfirmation);
			// The confirmation appears only if RefreshSettings keeps the stored account; focus
			// moves to its cancel button so keyboard users land inside it.
			this.repairMap.Click += delegate
			{
				this.confirmedRepairAccount = this.controller.RepairAccount;
				this.confirmedRepairMap = (this.controller.SelectedLobbyMap ?? "dota");
				this.RefreshSettings(this.controller.ShellSnapshot());
				if (this.confirmedRepairAccount != null)
				{
					back.Focus();
				}
			};
			back.Click += delegate
			{
				this.confirmedRepairAccount = null;
				this.RefreshSettings(this.controller.ShellSnapshot());
				this.repairMap.Focus();
			};
			// RefreshSettings runs first and may clear the stored account if the account, map or
			// editability changed since the first click. The repair then uses only what survived,
			// clearing the field before awaiting so a second click cannot start it again. Focus
			// returns to the repair button only if the client page is still showing.
			button.Click += async delegate
			{
				this.RefreshSettings(this.controller.ShellSnapshot());
				LauncherSteamAccount account = this.confirmedRepairAccount;
				if (account != null)
				{
					this.confirmedRepairAccount = null;
					await this.controller.RepairLocalGameMap(account, this.confirmedRepairMap);
					if (this.IsVisible && this.SettingsVisible && this.settingCategory == "client")
					{
						this.repairMap.Focus();
					}
				}
			};
			// Any way the confirmation becomes hidden also drops the stored account, so a later
			// confirm cannot reuse a stale choice.
			this.repairConfirmation.IsVisibleChanged += delegate
			{
				if (!this.repairConfirmation.IsVisible)
				{
					this.confirmedRepairAccount = null;
				}
			};
			this.repairMessage = LauncherSurface.Text("", 12.0, ElectronDesktopTheme.Muted, false);
			panel.Children.Add(this.repairMessage);
			this.repairProgress = new ProgressBar
			{
				Minimum = 0.0,
				Maximum = 100.0,
				Height = 4.0,
				Margin = new Thickness(0.0, 6.0, 0.0, 8.0)
			};
			AutomationProperties.SetName(this.repairProgress, L.T("修复地图"));
			panel.Children.Add(this.repairProgress);
			// Sends "cancel" only while a map repair is running, since the same command also
			// cancels the launch task.
			this.cancelRepair = LauncherSurface.SettingsButton("取消", "close", false);
			this.cancelRepair.HorizontalAlignment = HorizontalAlignment.Left;
			this.cancelRepair.Click += delegate
			{
				if (this.controller.RepairingMap)
				{
					this.controller.ShellCommand("cancel");
				}
			};
			panel.Children.Add(this.cancelRepair);
		}

		/// <summary>
		/// Returns while the repair controls are not yet built. The pending confirmation is dropped
		/// when settings are not editable, the path draft is dirty, no account is available, the
		/// account no longer matches per MainForm.SameRepairAccount, or the selected map changed.
		/// The repair button is enabled only when allowed and no confirmation is open.
		/// </summary>
		private void RefreshRepairSettings(LauncherSnapshot data, bool enabled, bool dirty)
		{
			if (this.repairMap == null || this.cancelRepair == null)
			{
				return;
			}
			LauncherSteamAccount repairAccount = this.controller.RepairAccount;
			bool canRepair = enabled && !dirty && repairAccount != null;
			if (!canRepair || !MainForm.SameRepairAccount(this.confirmedRepairAccount, repairAccount) || this.confirmedRepairMap != (this.controller.SelectedLobbyMap ?? "dota"))
			{
				this.confirmedRepairAccount = null;
			}
			this.repairMap.IsEnabled = (canRepair && this.confirmedRepairAccount == null);
			if (this.confirmedRepairAccount != null)
			{
				// The identity line shows the map label ("WTF" for the "wtf" map, otherwise the
				// default mode), then the SteamID, then the client path on a second line.
				this.repairIdentity.Text = ((this.confirmedRepairMap == "wtf") ? "WTF" : "SelreRa") + " · SteamID " + repairAccount.SteamId + Environment.NewLine + repairAccount.ClientPath;
			}
			this.repairConfirmation.Visibility = ((this.confirmedRepairAccount == null) ? Visibility.Collapsed : Visibility.Visible);
			bool repairingMap = this.controller.RepairingMap;
			this.repairProgress.Visibility = (this.cancelRepair.Visibility = (repairingMap ? Visibility.Visible : Visibility.Collapsed));
			this.repairProgress.IsIndeterminate = (repairingMap && data.Percent < 0);
			this.repairProgress.Value = (double)Math.Max(0, data.Percent);
			this.cancelRepair.IsEnabled = (repairingMap && data.CanCancel);
			// Precedence of the repair message: live status while repairing, then the
			// apply-path-first hint while the draft is dirty, then the last MapRepairResult, then
			// a sign-in prompt when no account is found, and otherwise blank, which collapses the
			// line.
			this.repairMessage.Text = (repairingMap ? data.Status : (dirty ? L.T("将打开已应用的客户端。请先应用路径更改。") : (this.controller.MapRepairResult ?? ((repairAccount == null) ? L.T("请先登录所选 Steam 客户端。") : ""))));
			this.repairMessage.Visibility = (string.IsNullOrEmpty(this.repairMessage.Text) ? Visibility.Collapsed : Visibility.Visible);
		}

		/// <summary>
		/// An icon-only square button; its label is used only as tooltip and automation name.
		/// </summary>
		private static Button SettingsIconButton(string label, string glyph)
		{
			Button button = new Button
			{
				Style = ElectronDesktopTheme.Style("Button"),
				Content = LauncherGlyphs.Create(glyph, 18.0, ElectronDesktopTheme.Muted),
				Width = 36.0,
				MinHeight = 36.0,
				Padding = new Thickness(0.0),
				Margin = new Thickness(8.0, 0.0, 0.0, 0.0),
				ToolTip = L.T(label)
			};
			AutomationProperties.SetName(button, L.T(label));
			return button;
		}

		/// <summary>
		/// The apply button is docked right first, discard to its left, and the notice text fills
		/// the rest. The bar stays collapsed until RefreshSettings sees a dirty draft or a save in
		/// progress.
		/// </summary>
		private void BuildSettingsSavebar(DockPanel main)
		{
			DockPanel content = new DockPanel
			{
				Margin = new Thickness(24.0, 16.0, 24.0, 16.0)
			};
			this.save = LauncherSurface.SettingsButton("应用客户端路径", "check", true);
			DockPanel.SetDock(this.save, Dock.Right);
			content.Children.Add(this.save);
			this.discardPath = LauncherSurface.SettingsButton("放弃更改", "close", false);
			this.discardPath.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
			// Resets the draft to the applied path and clears the invalid marker; Refresh then
			// hides the save bar.
			this.discardPath.Click += delegate
			{
				this.path.Text = (this.controller.ShellSnapshot().Path ?? "");
				this.path.Tag = null;
				this.Refresh();
			};
			DockPanel.SetDock(this.discardPath, Dock.Right);
			content.Children.Add(this.discardPath);
			content.Children.Add(LauncherSurface.Text(L.T("客户端路径尚未应用。"), 12.0, ElectronDesktopTheme.Muted, false));
			this.save.Click += async delegate
			{
				await this.ApplySettingsPath();
			};
			this.settingsSavebar = new Border
			{
				Child = content,
				Background = LauncherSurface.Brush("#292A30"),
				BorderBrush = LauncherSurface.Brush("#14FFFFFF"),
				BorderThickness = new Thickness(0.0, 1.0, 0.0, 0.0),
				Visibility = Visibility.Collapsed
			};
			DockPanel.SetDock(this.settingsSavebar, Dock.Bottom);
			main.Children.Add(this.settingsSavebar);
		}

		/// <summary>
		/// Runs only when no save is in progress and the snapshot allows configuration. On success
		/// the draft is reloaded from the snapshot (the form the controller stored) and
		/// draftInitialized is cleared so the next ShowPage reloads it. On failure the box is
		/// marked invalid only if the controller reports the path itself as invalid.
		/// </summary>
		private async Task ApplySettingsPath()
		{
			if (!this.settingsSaving && this.controller.ShellSnapshot().CanConfigure)
			{
				this.settingsSaving = true;
				this.Refresh();
				bool success;
				try
				{
					success = await this.controller.ShellSave(this.path.Text, this.minimize.IsChecked == true);
					if (success)
					{
						this.path.Text = (this.controller.ShellSnapshot().Path ?? "");
						this.draftInitialized = false;
						this.path.Tag = null;
					}
					else
					{
						this.path.Tag = (this.controller.ShellPathInvalid ? "invalid" : null);
					}
				}
				finally
				{
					this.settingsSaving = false;
					this.Refresh();
				}
				// This step runs only after the finally block, so an exception from ShellSave
				// skips it and leaves the exit dialog open. With a dialog pending, success closes
				// it as "leave"; failure shows settingsState's text (or a generic message) in the
				// dialog and returns focus to its save button.
				if (this.exitDecision != null)
				{
					if (success)
					{
						this.FinishSettingsExit(true);
					}
					else
					{
						this.exitFailure.Text = ((this.settingsState.Text.Length > 0) ? this.settingsState.Text : L.T("无法保存偏好，请重试。"));
						this.exitFailure.Visibility = Visibility.Visible;
						this.saveExit.Focus();
					}
				}
			}
		}

		/// <summary>
		/// Resolves to true at once when settings are not shown or the draft matches the applied
		/// path and no save is running. A second request while a dialog is pending gets false.
		/// Otherwise it places a modal overlay on the parent, which must be a Grid, and returns a
		/// task that FinishSettingsExit completes.
		/// </summary>
		internal Task<bool> CanLeaveSettingsAsync(bool closeWindow)
		{
			if (this.exitDecision != null)
			{
				return Task.FromResult<bool>(false);
			}
			LauncherSnapshot launcherSnapshot = this.controller.ShellSnapshot();
			if (!this.SettingsVisible || (!this.settingsSaving && !(this.path.Text != (launcherSnapshot.Path ?? ""))))
			{
				return Task.FromResult<bool>(true);
			}
			Grid grid = (Grid)base.Parent;
			this.exitDecision = new TaskCompletionSource<bool>();
			Task<bool> task = this.exitDecision.Task;
			this.exitLayer = new Grid
			{
				Background = ElectronDesktopTheme.DialogScrim
			};
			// The overlay spans every row and column of the parent at the highest z-index, and Tab
			// cycles inside it so focus cannot reach the page underneath.
			Grid.SetRowSpan(this.exitLayer, grid.RowDefinitions.Count);
			Grid.SetColumnSpan(this.exitLayer, grid.ColumnDefinitions.Count);
			Panel.SetZIndex(this.exitLayer, 2147483647);
			KeyboardNavigation.SetTabNavigation(this.exitLayer, KeyboardNavigationMode.Cycle);
			KeyboardNavigation.SetControlTabNavigation(this.exitLayer, KeyboardNavigationMode.Cycle);
			StackPanel stackPanel = new StackPanel();
			TextBlock textBlock = LauncherSurface.Text(L.T("客户端路径尚未应用"), 20.0, ElectronDesktopTheme.Ink, true);
			AutomationProperties.SetName(this.exitLayer, textBlock.Text);
			TextBlock textBlock2 = LauncherSurface.Text(L.T(closeWindow ? "关闭窗口前，请应用或放弃客户端路径修改。" : "客户端路径已修改。可以继续编辑、应用后离开，或放弃路径修改。"), 14.0, ElectronDesktopTheme.Muted, false);
			textBlock2.Margin = new Thickness(0.0, 8.0, 0.0, 16.0);
			stackPanel.Children.Add(textBlock2);
			// Shows the applied path and the draft one above the other; a blank or whitespace
			// value is shown as the auto-detect label.
			string[][] array = new string[][]
			{
				new string[]
				{
					"已保存",
					launcherSnapshot.Path
				},
				new string[]
				{
					"将改为",
					this.path.Text
				}
			};
			foreach (string[] array2 in array)
			{
				stackPanel.Children.Add(LauncherSurface.Text(L.T(array2[0]), 13.0, ElectronDesktopTheme.Muted, false));
				string text = string.IsNullOrWhiteSpace(array2[1]) ? L.T("自动检测") : array2[1];
				TextBlock textBlock3 = LauncherSurface.Text(text, 14.0, ElectronDesktopTheme.Ink, false);
				textBlock3.TextTrimming = TextTrimming.CharacterEllipsis;
				textBlock3.MaxHeight = 62.0;
				textBlock3.ToolTip = text;
				textBlock3.Margin = new Thickness(0.0, 3.0, 0.0, 12.0);
				stackPanel.Children.Add(textBlock3);
			}
			this.exitFailure = LauncherSurface.Text("", 13.0, LauncherSurface.Brush("#F39A91"), false);
			this.exitFailure.Visibility = Visibility.Collapsed;
			stackPanel.Children.Add(this.exitFailure);
			WrapPanel wrapPanel = new WrapPanel
			{
				HorizontalAlignment = HorizontalAlignment.Right,
				Margin = new Thickness(0.0, 10.0, 0.0, 0.0)
			};
			Button button = LauncherSurface.SettingsButton("继续编辑", "back", false);
			this.discardExit = LauncherSurface.SettingsButton(closeWindow ? "放弃并关闭" : "放弃并离开", "close", false);
			this.saveExit = LauncherSurface.SettingsButton(closeWindow ? "保存并关闭" : "保存并离开", "check", true);
			Button[] array3 = new Button[]
			{
				button,
				this.discardExit,
				this.saveExit
			};
			foreach (Button button2 in array3)
			{
				DesktopOverlay.ActionButton(button2, button2 == this.saveExit, false);
				button2.Margin = new Thickness(6.0, 4.0, 0.0, 0.0);
				wrapPanel.Children.Add(button2);
			}
			button.Click += delegate
			{
				this.FinishSettingsExit(false);
			};
			// Drops the draft, clears draftInitialized so the next visit reloads from the
			// snapshot, then leaves.
			this.discardExit.Click += delegate
			{
				this.path.Text = (this.controller.ShellSnapshot().Path ?? "");
				this.path.Tag = null;
				this.draftInitialized = false;
				this.Refresh();
				this.FinishSettingsExit(true);
			};
			// ApplySettingsPath itself finishes the dialog on success, or shows the failure inside
			// it.
			this.saveExit.Click += async delegate
			{
				await this.ApplySettingsPath();
			};
			Border border = DesktopOverlay.Dialog(textBlock.Text, stackPanel, wrapPanel, 560.0);
			border.Margin = new Thickness(24.0);
			DesktopOverlay.Fit(border, grid, 24.0);
			border.VerticalAlignment = VerticalAlignment.Center;
			this.exitLayer.Children.Add(border);
			// Escape means "continue editing". F1 is marked handled so it is not acted on further
			// while the dialog is open.
			this.exitLayer.PreviewKeyDown += delegate(object sender, KeyEventArgs e)
			{
				if (e.Key == Key.Escape)
				{
					e.Handled = true;
					this.FinishSettingsExit(false);
				}
				if (e.Key == Key.F1)
				{
					e.Handled = true;
				}
			};
			grid.Children.Add(this.exitLayer);
			// exitDecision is already set at this point, so this Refresh lets RefreshSettings
			// enable or disable the dialog's discard and save buttons.
			this.settingsDrawer.IsEnabled = false;
			this.Refresh();
			button.Focus();
			return task;
		}

		/// <summary>
		/// Does nothing when no dialog is pending. The field is cleared before the overlay is
		/// removed and the task completed, so a reentrant call returns at once. When staying, focus
		/// goes back to the last focused settings element, else the path box on the client page,
		/// else the current page's nav button.
		/// </summary>
		private void FinishSettingsExit(bool leave)
		{
			if (this.exitDecision == null)
			{
				return;
			}
			TaskCompletionSource<bool> taskCompletionSource = this.exitDecision;
			this.exitDecision = null;
			((Grid)this.exitLayer.Parent).Children.Remove(this.exitLayer);
			this.exitLayer = null;
			this.settingsDrawer.IsEnabled = true;
			if (!leave && this.SettingsVisible && base.IsVisible && ((this.lastSettingsFocus == null || !this.lastSettingsFocus.IsVisible || !this.lastSettingsFocus.Focus()) && (this.settingCategory != "client" || !this.path.Focus())))
			{
				this.settingsNavigation[this.settingCategory].Focus();
			}
			// Completing last means continuations of the awaiting caller see the overlay gone and
			// the drawer re-enabled.
			taskCompletionSource.SetResult(leave);
		}

		/// <summary>
		/// A brand row used by the updates page (size 56) and the about page (size 66); size 66
		/// also gets the larger 26-point name.
		/// </summary>
		private static DockPanel SettingsProduct(int size, string subtitle)
		{
			DockPanel dockPanel = new DockPanel
			{
				Margin = new Thickness(0.0, 4.0, 0.0, 26.0)
			};
			FrameworkElement frameworkElement = LauncherGlyphs.RailBrand();
			frameworkElement.Width = (double)size;
			frameworkElement.Height = (double)size;
			dockPanel.Children.Add(new Border
			{
				Width = (double)size,
				Height = (double)size,
				Background = ElectronDesktopTheme.Ground,
				CornerRadius = new CornerRadius(8.0),
				Child = frameworkElement,
				Margin = new Thickness(0.0, 0.0, 16.0, 0.0)
			});
			StackPanel stackPanel = new StackPanel
			{
				VerticalAlignment = VerticalAlignment.Center
			};
			stackPanel.Children.Add(LauncherSurface.Text("CYMETIX", (double)((size == 66) ? 26 : 23), ElectronDesktopTheme.Ink, true));
			TextBlock textBlock = LauncherSurface.Text(subtitle, 12.0, ElectronDesktopTheme.Muted, false);
			textBlock.Margin = new Thickness(0.0, 6.0, 0.0, 0.0);
			stackPanel.Children.Add(textBlock);
			dockPanel.Children.Add(stackPanel);
			return dockPanel;
		}

		private void BuildUpdateSettings(StackPanel panel)
		{
			string text = typeof(LauncherSurface).Assembly.GetName().Version.ToString(3);
			DockPanel dockPanel = LauncherSurface.SettingsProduct(56, L.T("客户端更新"));
			TextBlock textBlock = LauncherSurface.Text("v" + text, 14.0, ElectronDesktopTheme.Ink, false);
			DockPanel.SetDock(textBlock, Dock.Right);
			// Inserted at index 0 so the right-docked version text is laid out before the brand
			// children that fill the rest.
			dockPanel.Children.Insert(0, textBlock);
			panel.Children.Add(dockPanel);
			StackPanel stackPanel = new StackPanel();
			DockPanel dockPanel2 = new DockPanel
			{
				MinHeight = 58.0,
				Margin = new Thickness(0.0, 0.0, 0.0, 24.0)
			};
			Border border = new Border
			{
				Width = 46.0,
				Height = 46.0,
				CornerRadius = new CornerRadius(23.0),
				Background = LauncherSurface.Brush("#07FFFFFF"),
				Child = LauncherGlyphs.Create("download", 22.0, ElectronDesktopTheme.Gold),
				Margin = new Thickness(0.0, 0.0, 16.0, 0.0)
			};
			dockPanel2.Children.Add(border);
			StackPanel stackPanel2 = new StackPanel
			{
				VerticalAlignment = VerticalAlignment.Center
			};
			dockPanel2.Children.Add(stackPanel2);
			stackPanel.Children.Add(dockPanel2);
			this.settingsUpdateStatus = LauncherSurface.Text("", 17.0, ElectronDesktopTheme.Ink, false);
			stackPanel2.Children.Add(this.settingsUpdateStatus);
			TextBlock textBlock2 = LauncherSurface.Text(L.T("检查当前启动器是否有可用更新。"), 12.0, ElectronDesktopTheme.Muted, false);
			textBlock2.Margin = new Thickness(0.0, 5.0, 0.0, 0.0);
			textBlock2.LineHeight = 20.0;
			stackPanel2.Children.Add(textBlock2);
			// Registered under "updates"; RefreshSettings shows either this check button or
			// updateAction, never both.
			Button button = this.SettingsCommand("updates", "检查启动器更新", true);
			button.HorizontalAlignment = HorizontalAlignment.Left;
			button.MinHeight = 40.0;
			stackPanel.Children.Add(button);
			WrapPanel wrapPanel = new WrapPanel();
			this.updateAction = LauncherSurface.SettingsButton("重试更新", "refresh", true);
			// Any exception from the update action is caught and shown in the status line instead
			// of escaping the async handler.
			this.updateAction.Click += async delegate
			{
				try
				{
					await this.controller.ShellUpdateAction();
				}
				catch (Exception ex)
				{
					this.settingsUpdateStatus.Text = ex.Message;
				}
			};
			this.updateLater = LauncherSurface.SettingsButton("稍后", "clock", false);
			this.updateLater.Click += delegate
			{
				this.controller.ShellUpdateLater();
			};
			this.updateManual = LauncherSurface.SettingsButton("浏览器手动下载  ↗", "link", false);
			this.updateManual.Click += delegate
			{
				this.controller.ShellUpdateDownload();
			};
			wrapPanel.Children.Add(this.updateAction);
			wrapPanel.Children.Add(this.updateLater);
			wrapPanel.Children.Add(this.updateManual);
			stackPanel.Children.Add(wrapPanel);
			this.releaseProgress = new ProgressBar
			{
				Height = 3.0,
				Maximum = 100.0,
				Foreground = ElectronDesktopTheme.Gold,
				Background = ElectronDesktopTheme.Line,
				Margin = new Thickness(0.0, 12.0, 0.0, 0.0),
				BorderThickness = new Thickness(0.0)
			};
			stackPanel.Children.Add(this.releaseProgress);
			this.releaseNotes = LauncherSurface.Text("", 14.0, ElectronDesktopTheme.Ink, false);
			this.releaseNotes.TextWrapping = TextWrapping.Wrap;
			this.releaseNotes.Margin = new Thickness(0.0, 14.0, 0.0, 0.0);
			this.releaseNotes.LineHeight = 23.0;
			stackPanel.Children.Add(this.releaseNotes);
			panel.Children.Add(LauncherSurface.SettingsGroup(stackPanel, new Thickness(24.0)));
		}

		private void BuildDiagnosticSettings(StackPanel panel)
		{
			WrapPanel wrapPanel = new WrapPanel();
			// Only scrolls to and focuses the description box further down the page.
			Button button = LauncherSurface.SettingsButton("描述问题", "help", true);
			button.MinHeight = 40.0;
			button.Margin = new Thickness(0.0, 0.0, 10.0, 0.0);
			button.Click += delegate
			{
				this.diagnosticDescription.BringIntoView();
				this.diagnosticDescription.Focus();
			};
			wrapPanel.Children.Add(button);
			Button button2 = this.SettingsCommand("logs", "导出日志", false);
			button2.MinHeight = 40.0;
			wrapPanel.Children.Add(button2);
			panel.Children.Add(wrapPanel);
			TextBlock textBlock = LauncherSurface.Text(L.T("先解决当前问题"), 16.0, ElectronDesktopTheme.Ink, true);
			textBlock.Margin = new Thickness(0.0, 24.0, 0.0, 14.0);
			panel.Children.Add(textBlock);
			TextBlock textBlock2 = LauncherSurface.Text(L.T("按 F1 可从当前页面打开相关指引；已有查询结果会保留。"), 12.0, ElectronDesktopTheme.Muted, false);
			textBlock2.Margin = new Thickness(0.0, 0.0, 0.0, 12.0);
			panel.Children.Add(textBlock2);
			StackPanel stackPanel = new StackPanel();
			// The answers list is shared by all topics so that opening one collapses the others.
			// helpQuestions receives the question buttons in call order, so ShowTaskHelp topic 0
			// is the first question here and topic 4 the last.
			List<FrameworkElement> answers = new List<FrameworkElement>();
			this.SettingsHelp(stackPanel, answers, "怎样连接账号并查看战绩？", "打开账号管理。可使用已登录的本机 Steam 或蒸汽平台账号，也可通过 Steam 网页登录查看战绩。游戏启动使用设置中所选客户端的账号。", "swords");
			this.SettingsHelp(stackPanel, answers, "怎样准备入局和返回对局？", "匹配成功后，在启动器确认准备。如果提示由游戏接管，请切回 Dota 2 确认。", "gamepad");
			this.SettingsHelp(stackPanel, answers, "天梯中怎样查找本人或其他玩家？", "找到后定位本人原行；昵称旁可查看详情或复制完整 SteamID。找不到时请先核对查询账号与所选赛季。", "ladder");
			this.SettingsHelp(stackPanel, answers, "统计如何比较，筛选何时生效？", "名称、标识、样本门槛和排序处理已读结果。自定义日期输入后要点击查询才生效；刷新使用已查询日期，不应用未提交草稿。", "chart");
			this.SettingsHelp(stackPanel, answers, "查询失败、需要等待或无法开图怎么办？", "先看页面的具体提示。查询服务异常不要求切换游戏账号；未连接查询账号时，先到账号管理连接查询身份。", "help");
			panel.Children.Add(LauncherSurface.SettingsGroup(stackPanel, new Thickness(18.0, 0.0, 18.0, 0.0)));
			TextBlock textBlock3 = LauncherSurface.Text(L.T("问题报告与日志"), 16.0, ElectronDesktopTheme.Ink, true);
			textBlock3.Margin = new Thickness(0.0, 8.0, 0.0, 14.0);
			panel.Children.Add(textBlock3);
			panel.Children.Add(LauncherSurface.Text(L.T("上传启动器日志、系统和客户端环境；不含密码或账号名。保留 30 天。"), 13.0, ElectronDesktopTheme.Muted, false));
			this.autoDiagnostics = new CheckBox
			{
				Style = ElectronDesktopTheme.Style("SettingsSwitch"),
				IsChecked = new bool?(this.controller.ShellAutoDiagnostics)
			};
			AutomationProperties.SetName(this.autoDiagnostics, L.T("启动失败时发送诊断"));
			this.autoDiagnostics.Click += delegate
			{
				this.SaveBehavior();
			};
			panel.Children.Add(this.SettingsRow("启动失败时发送诊断", null, null, this.autoDiagnostics));
			// The fields start from controller.SupportDraft and write every edit back to it, so
			// the draft is shared with the controller rather than kept in these boxes. The length
			// 1000 is also what makes the description multi-line in DiagnosticField.
			this.diagnosticDescription = LauncherSurface.DiagnosticField(panel, "问题描述（选填）", this.controller.SupportDraft.Description, 1000);
			this.diagnosticContact = LauncherSurface.DiagnosticField(panel, "联系方式（选填）", this.controller.SupportDraft.Contact, 64);
			this.diagnosticDescription.TextChanged += delegate
			{
				this.controller.SupportDraft.Description = this.diagnosticDescription.Text;
			};
			this.diagnosticContact.TextChanged += delegate
			{
				this.controller.SupportDraft.Contact = this.diagnosticContact.Text;
			};
			WrapPanel wrapPanel2 = new WrapPanel();
			this.settingsDiagnosticUpload = LauncherSurface.SettingsButton("上传诊断", "upload", false);
			// Refresh after the await updates the result text and re-enables controls, since an
			// upload may finish while other state is unchanged.
			this.settingsDiagnosticUpload.Click += async delegate
			{
				await this.controller.UploadSupportAsync(this.diagnosticDescription.Text, this.diagnosticContact.Text);
				this.Refresh();
			};
			this.settingsDiagnosticCancel = LauncherSurface.SettingsButton("取消上传", "close", false);
			this.settingsDiagnosticCancel.Click += delegate
			{
				if (this.controller.SupportController != null)
				{
					this.controller.SupportController.Cancel();
				}
			};
			wrapPanel2.Children.Add(this.settingsDiagnosticUpload);
			wrapPanel2.Children.Add(this.settingsDiagnosticCancel);
			panel.Children.Add(wrapPanel2);
			this.settingsDiagnosticResult = LauncherSurface.Text("", 12.0, ElectronDesktopTheme.Muted, false);
			this.settingsDiagnosticResult.Margin = new Thickness(0.0, 8.0, 0.0, 12.0);
			panel.Children.Add(this.settingsDiagnosticResult);
			Button button3 = this.SettingsCommand("diagnostics", "最近报告", false);
			button3.HorizontalAlignment = HorizontalAlignment.Left;
			panel.Children.Add(button3);
		}

		/// <summary>
		/// Always switches to the diagnostics page first, then stops for an out-of-range topic. A
		/// collapsed answer is opened by raising the question's Click, which also collapses the
		/// others. An answer that is already open is left alone, because raising Click would close
		/// it.
		/// </summary>
		internal void ShowTaskHelp(int topic)
		{
			this.SelectSettingsCategory("diagnostics");
			if (topic < 0 || topic >= this.helpQuestions.Count)
			{
				return;
			}
			Button button = this.helpQuestions[topic];
			FrameworkElement frameworkElement = button.Tag as FrameworkElement;
			if (frameworkElement != null && frameworkElement.Visibility != Visibility.Visible)
			{
				button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
			}
			button.BringIntoView();
			button.Focus();
		}

		/// <summary>
		/// A divider goes before every question except the first. The icon/text grid built by
		/// SetIconText is detached (Content set to null) before being re-parented into a DockPanel
		/// with a chevron, because an element can have only one logical parent. The click collapses
		/// every answer and then opens this one only if it was closed, making a one-open accordion.
		/// Tag keeps the answer for ShowTaskHelp.
		/// </summary>
		private void SettingsHelp(StackPanel topics, List<FrameworkElement> answers, string question, string answer, string icon)
		{
			if (answers.Count > 0)
			{
				topics.Children.Add(new Border
				{
					Height = 1.0,
					Background = LauncherSurface.Brush("#0BFFFFFF")
				});
			}
			Button button = LauncherSurface.SettingsButton(question, icon, false);
			button.MinHeight = 52.0;
			button.Padding = new Thickness(0.0, 10.0, 0.0, 10.0);
			button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
			DockPanel dockPanel = new DockPanel();
			FrameworkElement frameworkElement = LauncherGlyphs.Create("chevron", 15.0, ElectronDesktopTheme.Muted);
			DockPanel.SetDock(frameworkElement, Dock.Right);
			dockPanel.Children.Add(frameworkElement);
			Grid grid = (Grid)button.Content;
			((TextBlock)grid.Children[1]).TextAlignment = TextAlignment.Left;
			button.Content = null;
			dockPanel.Children.Add(grid);
			button.Content = dockPanel;
			TextBlock copy = LauncherSurface.Text(L.T(answer), 13.0, ElectronDesktopTheme.Muted, false);
			copy.Margin = new Thickness(25.0, 0.0, 0.0, 16.0);
			copy.LineHeight = 21.0;
			copy.Visibility = Visibility.Collapsed;
			button.Click += delegate
			{
				bool flag = copy.Visibility != Visibility.Visible;
				foreach (FrameworkElement frameworkElement2 in answers)
				{
					frameworkElement2.Visibility = Visibility.Collapsed;
				}
				if (flag)
				{
					copy.Visibility = Visibility.Visible;
				}
			};
			this.helpQuestions.Add(button);
			button.Tag = copy;
			answers.Add(copy);
			topics.Children.Add(button);
			topics.Children.Add(copy);
		}

		/// <summary>
		/// Adds a label and a box to the container. Only a length of exactly 1000 turns on Enter
		/// handling, an 80-pixel height and vertical scrolling; any other length gives a
		/// single-height box.
		/// </summary>
		private static TextBox DiagnosticField(Panel container, string label, string value, int length)
		{
			TextBlock textBlock = LauncherSurface.Text(L.T(label), 13.0, ElectronDesktopTheme.Ink, false);
			textBlock.Margin = new Thickness(0.0, 8.0, 0.0, 6.0);
			container.Children.Add(textBlock);
			TextBox box = new TextBox
			{
				Style = ElectronDesktopTheme.Style("Input"),
				MaxLength = length,
				Text = value,
				Background = LauncherSurface.Brush("#1B1C21"),
				BorderBrush = ElectronDesktopTheme.Line,
				Margin = new Thickness(0.0, 0.0, 0.0, 8.0),
				AcceptsReturn = (length == 1000),
				TextWrapping = TextWrapping.Wrap
			};
			if (box.AcceptsReturn)
			{
				box.Height = 80.0;
				box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
				box.VerticalContentAlignment = VerticalAlignment.Top;
			}
			AutomationProperties.SetName(box, L.T(label));
			container.Children.Add(box);
			return box;
		}

		/// <summary>
		/// The first entry switches to the updates page inside the drawer; the others are
		/// registered commands. Every child of the stack must be a Button for the cast in the loop.
		/// The post-increment test means the first entry gets the right chevron and no divider, and
		/// each later one gets the external-link glyph and a top border.
		/// </summary>
		private void BuildAboutSettings(StackPanel panel)
		{
			panel.Children.Add(LauncherSurface.SettingsProduct(66, L.T("平台版本") + " " + typeof(LauncherSurface).Assembly.GetName().Version.ToString(3)));
			StackPanel stackPanel = new StackPanel();
			Button button = LauncherSurface.SettingsButton("客户端更新", "download", false);
			button.Click += delegate
			{
				this.SelectSettingsCategory("updates");
			};
			stackPanel.Children.Add(button);
			stackPanel.Children.Add(this.SettingsCommand("website", "官方网站", false));
			stackPanel.Children.Add(this.SettingsCommand("invite", "加入 QQ 群", false));
			stackPanel.Children.Add(this.SettingsCommand("workshop", "创意工坊", false));
			int num = 0;
			foreach (object obj in stackPanel.Children)
			{
				Button button2 = (Button)obj;
				button2.MinHeight = 54.0;
				button2.HorizontalContentAlignment = HorizontalAlignment.Stretch;
				button2.Padding = new Thickness(20.0, 8.0, 20.0, 8.0);
				DockPanel dockPanel = new DockPanel();
				FrameworkElement frameworkElement = LauncherGlyphs.Create((num == 0) ? "chevron-right" : "external", 15.0, ElectronDesktopTheme.Muted);
				DockPanel.SetDock(frameworkElement, Dock.Right);
				dockPanel.Children.Add(frameworkElement);
				// The content is detached before being re-parented, as in SettingsHelp.
				Grid grid = (Grid)button2.Content;
				button2.Content = null;
				((TextBlock)grid.Children[1]).TextAlignment = TextAlignment.Left;
				dockPanel.Children.Add(grid);
				button2.Content = dockPanel;
				if (num++ > 0)
				{
					button2.BorderBrush = LauncherSurface.Brush("#0BFFFFFF");
					button2.BorderThickness = new Thickness(0.0, 1.0, 0.0, 0.0);
				}
			}
			panel.Children.Add(LauncherSurface.SettingsGroup(stackPanel, new Thickness(0.0)));
		}

		/// <summary>
		/// dirty is an ordinal compare of the draft with the applied path, null
		/// treated as "". editable means configuration allowed, no save running and no file
		/// picker open. The exit dialog's buttons are updated only while a dialog is pending.
		/// </summary>
		private void RefreshSettings(LauncherSnapshot data)
		{
			bool dirty = !string.Equals(this.path.Text, data.Path ?? "", StringComparison.Ordinal);
			bool editable = data.CanConfigure && !this.settingsSaving && !this.settingsPicking;
			if (this.exitDecision != null)
			{
				this.discardExit.IsEnabled = (!this.settingsSaving && !this.settingsPicking);
				this.saveExit.IsEnabled = editable;
			}
			// Apply and discard both need a dirty draft and an editable state.
			this.save.IsEnabled = (dirty && editable);
			this.discardPath.IsEnabled = (editable && dirty);
			// One chained assignment gives browse, the path box, minimize, language and
			// reduced-motion the same editable flag.
			this.browse.IsEnabled = (this.path.IsEnabled = (this.minimize.IsEnabled = (this.settingLanguage.IsEnabled = (this.reducedMotion.IsEnabled = editable))));
			this.autoPath.IsEnabled = (editable && this.path.Text.Length > 0);
			// Opening the client requires a detected path and a clean draft, since it opens the
			// applied client, not the draft.
			this.openClient.IsEnabled = (editable && !dirty && !string.IsNullOrEmpty(data.DetectedPath));
			// Picks between the two open-client labels by whether Steam.ClientName returns
			// "Steam"; the "link" glyph stays as first built.
			LauncherSurface.SetIconText(this.openClient, "link", L.T((Steam.ClientName(data.DetectedPath) == "Steam") ? "打开 Steam" : "打开蒸汽平台"));
			this.inspectClient.IsEnabled = (!dirty && data.CanRefresh);
			this.RefreshRepairSettings(data, editable, dirty);
			this.autoDiagnostics.IsEnabled = editable;
			DiagnosticUploadController supportController = this.controller.SupportController;
			bool uploading = supportController != null && supportController.Busy;
			this.diagnosticDescription.IsEnabled = (this.diagnosticContact.IsEnabled = !uploading);
			// The boxes are re-synced from SupportDraft only when not keyboard-focused, so a
			// refresh cannot overwrite text the user is typing.
			if (!this.diagnosticDescription.IsKeyboardFocused && this.diagnosticDescription.Text != this.controller.SupportDraft.Description)
			{
				this.diagnosticDescription.Text = this.controller.SupportDraft.Description;
			}
			if (!this.diagnosticContact.IsKeyboardFocused && this.diagnosticContact.Text != this.controller.SupportDraft.Contact)
			{
				this.diagnosticContact.Text = this.controller.SupportDraft.Contact;
			}
			DiagnosticResult diagnosticResult = (supportController == null) ? null : supportController.Result;
			// Upload is allowed only when support actions are permitted, a controller exists and
			// is idle, its UtcNow has reached RetryUtc, and the last result is absent, successful,
			// cancelled or marked retryable.
			this.settingsDiagnosticUpload.IsEnabled = (this.controller.SupportActionsAllowed && supportController != null && !uploading && supportController.UtcNow() >= supportController.RetryUtc && (diagnosticResult == null || diagnosticResult.Success || diagnosticResult.Cancelled || diagnosticResult.CanRetry));
			this.settingsDiagnosticCancel.Visibility = (uploading ? Visibility.Visible : Visibility.Collapsed);
			this.settingsDiagnosticResult.Text = (uploading ? L.F("正在上传诊断 · {0}%", new object[]
			{
				supportController.Progress
			}) : ((diagnosticResult != null) ? (diagnosticResult.Success ? L.F("诊断报告 · {0}", new object[]
			{
				diagnosticResult.Code
			}) : L.T(diagnosticResult.Message)) : ((supportController == null) ? L.T("诊断服务暂不可用，可导出日志。") : "")));
			SelfUpdateSnapshot shellUpdateState = this.controller.ShellUpdateState;
			// The plain check label is used when there is no state, or when the state is Idle and
			// LastCheckedUtc is still default (never checked); any other state gets
			// UpdateMessages.Status.
			this.settingsUpdateStatus.Text = ((shellUpdateState != null && (shellUpdateState.State != SelfUpdateState.Idle || !(shellUpdateState.LastCheckedUtc == default(DateTime)))) ? L.T(UpdateMessages.Status(shellUpdateState)) : L.T("检查启动器更新"));
			// updateReady means an update is ready or deferred, updateApplying means it is being applied or
			// restarting, and showUpdateAction means the state calls for updateAction instead of the plain
			// check button.
			bool updateReady = shellUpdateState != null && (shellUpdateState.State == SelfUpdateState.Ready || shellUpdateState.State == SelfUpdateState.Deferred);
			bool updateApplying = shellUpdateState != null && (shellUpdateState.State == SelfUpdateState.Applying || shellUpdateState.State == SelfUpdateState.Restarting);
			bool showUpdateAction = shellUpdateState != null && (updateReady || shellUpdateState.State == SelfUpdateState.Downloading || shellUpdateState.State == SelfUpdateState.Paused || shellUpdateState.State == SelfUpdateState.CheckFailed || shellUpdateState.Error != null || shellUpdateState.CheckError != null);
			this.updateAction.Visibility = (showUpdateAction ? Visibility.Visible : Visibility.Collapsed);
			this.commands["updates"].Visibility = (showUpdateAction ? Visibility.Collapsed : Visibility.Visible);
			// Enabled only with an updater, not while applying or checking, not while a ready
			// update would restart during a busy game, and never for an Incompatible state.
			this.updateAction.IsEnabled = (this.controller.ShellHasUpdater && !updateApplying && !shellUpdateState.Checking && (!updateReady || !shellUpdateState.GameBusy) && (shellUpdateState.State != SelfUpdateState.Incompatible));
			// The label follows the state: ready or deferred gives restart-now, Downloading gives
			// pause and Paused gives resume; everything else gives retry. Tag caches the key so
			// SetIconText runs only when the key changes.
			string key = (shellUpdateState == null) ? "检查启动器更新" : (updateReady ? "立即重启更新" : ((shellUpdateState.State == SelfUpdateState.Downloading) ? "暂停下载" : ((shellUpdateState.State == SelfUpdateState.Paused) ? "继续下载" : "重试更新")));
			if (!object.Equals(this.updateAction.Tag, key))
			{
				this.updateAction.Tag = key;
				LauncherSurface.SetIconText(this.updateAction, "download", L.T(key));
			}
			this.updateLater.Visibility = (updateReady ? Visibility.Visible : Visibility.Collapsed);
			// Manual download is offered whenever an error or check error exists or release
			// information is known.
			this.updateManual.Visibility = (((shellUpdateState != null && (shellUpdateState.Error != null || shellUpdateState.CheckError != null)) || (shellUpdateState != null && shellUpdateState.Release != null)) ? Visibility.Visible : Visibility.Collapsed);
			this.updateManual.IsEnabled = !updateApplying;
			this.releaseProgress.Visibility = ((shellUpdateState != null && shellUpdateState.State == SelfUpdateState.Downloading) ? Visibility.Visible : Visibility.Collapsed);
			// Percentage of bytes received, capped at 100; for example 25 MB of 100 MB gives 25. A
			// Total of 0 or less shows 0.
			this.releaseProgress.Value = ((shellUpdateState == null || shellUpdateState.Total <= 0L) ? 0.0 : Math.Min(100.0, 100.0 * (double)shellUpdateState.Received / (double)shellUpdateState.Total));
			UpdateNotes updateNotes = (shellUpdateState == null || shellUpdateState.Release == null) ? null : shellUpdateState.Release.LocalNotes(L.Current);
			string text = (updateNotes == null) ? "" : (updateNotes.Title + "\n\n" + updateNotes.Body);
			// Runs are rebuilt only when the notes text changes, so hyperlinks are not recreated
			// on every refresh. lastReleaseNotes starts null, so the first call always runs even
			// for empty text. Style flags stack on a run: bold adds SemiBold, italic adds italics,
			// heading sets 17 points.
			if (this.lastReleaseNotes != text)
			{
				this.lastReleaseNotes = text;
				this.releaseNotes.Inlines.Clear();
				foreach (NoticeRun noticeRun in UpdateMarkdown.Parse(text))
				{
					Run run = new Run(noticeRun.Text);
					if ((noticeRun.Style & NoticeStyle.Bold) != NoticeStyle.Normal)
					{
						run.FontWeight = FontWeights.SemiBold;
					}
					if ((noticeRun.Style & NoticeStyle.Italic) != NoticeStyle.Normal)
					{
						run.FontStyle = FontStyles.Italic;
					}
					if ((noticeRun.Style & NoticeStyle.Heading) != NoticeStyle.Normal)
					{
						run.FontSize = 17.0;
					}
					if (noticeRun.Url == null)
					{
						this.releaseNotes.Inlines.Add(run);
					}
					else
					{
						string url = noticeRun.Url;
						// new Uri throws on a string that is not an absolute URI. Clicking the
						// link only calls ShellUpdateLink with the captured url.
						Hyperlink hyperlink = new Hyperlink(run)
						{
							NavigateUri = new Uri(url),
							Foreground = ElectronDesktopTheme.Gold
						};
						hyperlink.Click += delegate
						{
							this.controller.ShellUpdateLink(url);
						};
						this.releaseNotes.Inlines.Add(hyperlink);
					}
				}
			}
			this.releaseNotes.Visibility = ((text.Length == 0) ? Visibility.Collapsed : Visibility.Visible);
			this.inspectedVersion.Text = data.Map;
			// The save bar stays up while saving even if the draft has just become clean. The red
			// border follows the "invalid" marker that ApplySettingsPath sets and any edit clears.
			this.settingsSavebar.Visibility = ((dirty || this.settingsSaving) ? Visibility.Visible : Visibility.Collapsed);
			this.path.BorderBrush = (object.Equals(this.path.Tag, "invalid") ? ElectronDesktopTheme.Dire : ElectronDesktopTheme.Line);
		}

		/// <summary>
		/// Home-page palette. The settings pages use ElectronDesktopTheme colours instead.
		/// </summary>
		private static readonly Brush Ink = LauncherSurface.Brush("#EDF0F4");

		private static readonly Brush Muted = LauncherSurface.Brush("#AFBAC5");

		private static readonly Brush Gold = LauncherSurface.Brush("#DBB876");

		private static readonly Brush Line = LauncherSurface.Brush("#323B44");

		private static readonly Brush Ground = LauncherSurface.Brush("#101317");

		private readonly MainForm controller;

		private readonly StackPanel home = new StackPanel();

		private readonly StackPanel settings = new StackPanel();

		private Border settingsDrawer;

		private ScrollViewer settingsScroll;

		private Grid settingsFrame;

		/// <summary>
		/// Hosts the home StackPanel; it is collapsed while settings or the notes panel are
		/// showing.
		/// </summary>
		private readonly ScrollViewer scroll = new ScrollViewer
		{
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
		};

		/// <summary>
		/// Maps command ids to buttons. Refresh, AdaptHome and RefreshSettings index fixed ids such
		/// as "launch", "recover", "error", "refresh", "notes" and "updates"; a missing id throws
		/// KeyNotFoundException.
		/// </summary>
		private readonly Dictionary<string, Button> commands = new Dictionary<string, Button>();

		private readonly TextBlock state = LauncherSurface.Text("", 15.0, LauncherSurface.Ink, false);

		private readonly TextBlock note = LauncherSurface.Text("", 15.0, LauncherSurface.Muted, false);

		private readonly TextBlock noteMeta = LauncherSurface.Text("", 12.0, LauncherSurface.Muted, false);

		private readonly TextBlock consequence = LauncherSurface.Text("", 13.0, LauncherSurface.Muted, false);

		private readonly TextBlock client = LauncherSurface.Text("", 14.0, LauncherSurface.Ink, false);

		private readonly TextBlock dota = LauncherSurface.Text("", 14.0, LauncherSurface.Ink, false);

		private readonly TextBlock map = LauncherSurface.Text("", 14.0, LauncherSurface.Ink, false);

		private readonly TextBlock taskText = LauncherSurface.Text("", 14.0, LauncherSurface.Ink, false);

		private readonly TextBlock settingsState = LauncherSurface.Text("", 14.0, LauncherSurface.Muted, false);

		/// <summary>
		/// The client path draft. Its Tag holds "invalid" after a rejected save until the next edit
		/// or discard.
		/// </summary>
		private readonly TextBox path = new TextBox
		{
			FontSize = 14.0,
			Padding = new Thickness(12.0),
			Background = LauncherSurface.Brush("#15222D"),
			Foreground = LauncherSurface.Ink,
			CaretBrush = LauncherSurface.Ink,
			SelectionBrush = LauncherSurface.Brush("#59654F"),
			BorderBrush = LauncherSurface.Line,
			BorderThickness = new Thickness(1.0)
		};

		private readonly TextBlock detectedClient = LauncherSurface.Text("", 16.0, LauncherSurface.Ink, true);

		private readonly TextBlock detectedPath = LauncherSurface.Text("", 14.0, LauncherSurface.Muted, false);

		private readonly CheckBox minimize = new CheckBox
		{
			Foreground = LauncherSurface.Ink,
			FontSize = 14.0
		};

		private readonly ProgressBar progress = new ProgressBar
		{
			Height = 3.0,
			Foreground = LauncherSurface.Brush("#78CCB1"),
			Background = LauncherSurface.Line,
			BorderThickness = new Thickness(0.0),
			Maximum = 100.0
		};

		/// <summary>
		/// Internal so another container can host it; Refresh controls both its visibility and that
		/// of each row.
		/// </summary>
		internal readonly Grid TaskBar = new Grid
		{
			Background = LauncherSurface.Brush("#17242E")
		};

		private Grid launchTask;

		private DockPanel exportNotice;

		private StackPanel taskCopy;

		private WrapPanel taskActions;

		private TextBlock taskTitle;

		private Button taskDismiss;

		private Button taskHome;

		private Button diagnosticStatus;

		private TextBlock exportNoticeText;

		private Button save;

		private Button browse;

		private Button cancelTask;

		private Button chooseClient;

		private Grid launchConsole;

		private Grid arena;

		private Grid environmentRows;

		private Grid identityLaunch;

		private Grid launchRail;

		private Border environmentZone;

		private Border launchZone;

		private Border launchDock;

		private Border announcementZone;

		private LinearGradientBrush homeShade;

		private StackPanel launchLead;

		private System.Windows.Controls.Image launchTitle;

		private TextBlock launchSubtitle;

		private TextBlock announcementTitle;

		private WrapPanel recovery;

		/// <summary>
		/// The three environment cells in index order; AdaptHome rewrites their padding.
		/// </summary>
		private readonly List<Border> environmentItems = new List<Border>();

		private readonly TextBlock localAccount = LauncherSurface.Text("", 14.0, LauncherSurface.Ink, false);

		private readonly TextBlock accountNotice = LauncherSurface.Text("", 12.0, LauncherSurface.Muted, false);

		/// <summary>
		/// Its content is a TextBlock that SetAccount casts and fills.
		/// </summary>
		private readonly ToolTip accountTip = new ToolTip
		{
			Placement = PlacementMode.Bottom,
			VerticalOffset = 4.0,
			Content = new TextBlock
			{
				TextWrapping = TextWrapping.Wrap,
				MaxWidth = 400.0
			}
		};

		private readonly Grid accountPanel = new Grid();

		private StackPanel accountWords;

		private readonly Button accountRecovery = new Button
		{
			MinHeight = 36.0,
			HorizontalAlignment = HorizontalAlignment.Left,
			BorderBrush = LauncherSurface.Line,
			Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
		};

		/// <summary>
		/// The account recovery action from the last SetAccount; null hides and disables the
		/// recovery button.
		/// </summary>
		private Func<Task> accountRecoveryAction;

		private bool accountRecoveryBusy;

		private bool accountChoosesClient;

		/// <summary>
		/// False until the draft is first loaded or restored, and reset after a successful save or
		/// a discard on exit, so ShowPage knows when to reload from the snapshot.
		/// </summary>
		private bool draftInitialized;

		/// <summary>
		/// Non-null exactly while the notes overlay is shown; ShowNotes, ShowPage and CloseNotes
		/// keep it in step with the children.
		/// </summary>
		private LauncherNotesPanel notesPanel;

		/// <summary>
		/// Home scroll offset saved by ShowNotes and restored by CloseNotes.
		/// </summary>
		private double homeOffset;

		private readonly Dictionary<string, Button> settingsNavigation = new Dictionary<string, Button>();

		private readonly Dictionary<string, StackPanel> settingsSections = new Dictionary<string, StackPanel>();

		private readonly List<FrameworkElement> settingRowIcons = new List<FrameworkElement>();

		private ColumnDefinition settingsNavigationWidth;

		private Border settingsSavebar;

		private Button discardPath;

		private Button autoPath;

		private Button openClient;

		private Button inspectClient;

		private TextBlock inspectedVersion;

		private TextBlock settingFeedback;

		private ComboBox settingLanguage;

		private CheckBox reducedMotion;

		private CheckBox autoDiagnostics;

		private TextBox diagnosticDescription;

		private TextBox diagnosticContact;

		private TextBlock settingsDiagnosticResult;

		private TextBlock settingsUpdateStatus;

		private Button settingsDiagnosticUpload;

		private Button settingsDiagnosticCancel;

		/// <summary>
		/// Set around ShellSave and ShellBrowse; either one makes RefreshSettings lock the editable
		/// controls.
		/// </summary>
		private bool settingsSaving;

		private bool settingsPicking;

		private string settingCategory = "general";

		private Button repairMap;

		private Button cancelRepair;

		private StackPanel repairConfirmation;

		private TextBlock repairIdentity;

		private TextBlock repairMessage;

		private ProgressBar repairProgress;

		/// <summary>
		/// Non-null only while the repair confirmation is open; RefreshRepairSettings clears it
		/// whenever the account, map or editability no longer match.
		/// </summary>
		private LauncherSteamAccount confirmedRepairAccount;

		private string confirmedRepairMap;

		private FrameworkElement lastSettingsFocus;

		private Grid exitLayer;

		/// <summary>
		/// Non-null while the unsaved-path dialog is open; FinishSettingsExit clears it and
		/// completes its task.
		/// </summary>
		private TaskCompletionSource<bool> exitDecision;

		private Button discardExit;

		private Button saveExit;

		private TextBlock exitFailure;

		private Button updateAction;

		private Button updateLater;

		private Button updateManual;

		private TextBlock releaseNotes;

		private string lastReleaseNotes;

		private ProgressBar releaseProgress;

		/// <summary>
		/// Question buttons in the order SettingsHelp added them; ShowTaskHelp indexes this list by
		/// topic number.
		/// </summary>
		private readonly List<Button> helpQuestions = new List<Button>();
	}
}
