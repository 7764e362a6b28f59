/*
 * Shows one module's content in a Windows CE form. Active and push-static modules load at once;
 * search modules wait for a typed term. doRequest builds the module's URL, hands it to an
 * XMLRequester with a listener, and swaps the menu for a Cancel item. RenderModuleResult then
 * draws the XML reply either as a tappable list whose Tag holds a UrlKey for each row, or as a
 * scrollable page of text and images. Selecting a row snapshots the list into lastListItems so
 * Back, or a cancelled drill-down, can rebuild it. Back closes the form when there is no snapshot.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.WindowsCE.Forms;
using ObtaTix.Properties;
using ObtaTixLib;
using Module = ObtaTixLib.Module;

namespace ObtaTix
{
	public class fmModuleDetail : Form
	{
		/// <summary>
		/// Tick stamp set when renderPage starts. A page loop that finds a newer stamp stops and
		/// returns -1.
		/// </summary>
		private long resultDate;
		private Panel pnPageContent;
		private VScrollBar scPageContent;
		private Module module;
		private InputPanel inputPanel;
		/// <summary>
		/// Items and UrlKey list copied when a row is selected; renderList(null) restores them and
		/// sets both back to null.
		/// </summary>
		private ArrayList lastListItems;
		private ArrayList lastListItemsUrls;

		/// <summary>
		/// Reacts to the lifecycle of one request and restores the search controls and menus when
		/// it is cancelled or fails.
		/// </summary>
		private class ModuleRequestAsynchListener : AsynchListenerAdapter
		{
			private fmModuleDetail m;
			private String reqUrl;
			private bool isSearch;

			public ModuleRequestAsynchListener(fmModuleDetail m, String url, bool isSearch)
			{
				this.m = m;
				this.reqUrl = url;
				this.isSearch = isSearch;
			}

			public override void ProcessInitiated(AsynchProcess p)
			{
				Program.WithControl(this.m.pnContent, delegate
				{
					this.m.assignMessageLabel(this.m.pnContent, Resources.SearchingMessage);
				});
			}

			/// <summary>
			/// A cancelled drill-down or automatic load goes through mnBack_Click, which rebuilds
			/// the previous list or closes the form. A cancelled search instead shows a message.
			/// </summary>
			public override void CancelInitiated(AsynchProcess p, bool isSynchronous)
			{
				Program.WithControl(this.m.pnContent, delegate
				{
					this.m.pnContent.Controls.Clear();
					this.m.txSearch.Enabled = true;
					this.m.bnGo.Enabled = true;
					this.m.setupMenus();
					if (!this.isSearch)
					{
						this.m.mnBack_Click(null, null);
					}
					else
					{
						this.m.AssignSearchCancelLabel(this.m.pnContent);
					}
				});
			}

			public override void Exception(AsynchProcess p)
			{
				Program.WithControl(this.m.pnContent, delegate
				{
					this.m.txSearch.Enabled = true;
					this.m.bnGo.Enabled = true;
					this.m.setupMenus();
					this.m.AssignErrorLabel(p.getException(), this.m.pnContent, this.reqUrl);
				});
			}
		}

		private IContainer components;
		private MainMenu mnMainMenu;
		private CustomListBox lbOptions;
		private TextBox txSearch;
		private Panel pnSearch;
		private Button bnGo;
		private Panel pnContent;

		/// <summary>
		/// Pixels a drag must cover before the page scrolls, so a tap does not jitter the view.
		/// </summary>
		private static int MOTION_THRESHOLD = 15;
		private int startY;
		private MenuItem mnAbout;
		private MenuItem mnBack;

		/// <summary>
		/// The page panel, scroll bar and input panel are created before InitializeComponent
		/// because it does not create them, and configurePageContentScroller attaches handlers to
		/// them.
		/// </summary>
		public fmModuleDetail(Module m)
		{
			this.pnPageContent = new System.Windows.Forms.Panel();
			this.scPageContent = new System.Windows.Forms.VScrollBar();
			this.inputPanel = new Microsoft.WindowsCE.Forms.InputPanel();

			this.InitializeComponent();

			this.inputPanel.Enabled = true;
			this.configurePageContentScroller();

			bnGo.Text = Resources.SearchButtonText;
			mnBack.Text = Resources.Back;

			// To resolve Compact Framework issue requiring involvement of control container (main menu in this case)
			mnAbout.Text = Resources.AboutModuleMenuText;
			// The About text falls back to Description and then to DisplayName when a value is
			// null or blank.
			mnAbout.Click +=
				delegate
				{
					String msg = m.About;
					if (msg == null || msg.Trim().Equals(""))
					{
						msg = m.Description;
					}
					if (msg == null || msg.Trim().Equals(""))
					{
						msg = m.DisplayName;
					}

					MessageBox.Show(msg);
				}; 
			txSearch.Text = Resources.DefaultSearchBoxText;
			this.Closed +=
				delegate
				{
					Dispose();
				};
			// Keeps the button against the right edge and gives the text box the rest of the
			// width. At a width of 240 with a 66-pixel button and the box at Left 1, the box gets
			// 240-1-66-2 = 171 and the button sits at 173.
			this.Resize +=
				delegate(object sndr, EventArgs a)
				{
					pnSearch.Height = Math.Max(txSearch.Height, bnGo.Height) + 2;
					txSearch.Width = Width - txSearch.Left - bnGo.Width - 2;
					bnGo.Left = Width - bnGo.Width - 1;
				};
			txSearch.KeyUp += new KeyEventHandler(this.txSearch_KeyUp);
			txSearch.GotFocus += new EventHandler(this.txSearch_GotFocus);
			txSearch.Focus();
			// Called last because active modules start their request here and need every handler
			// in place.
			this.setModule(m);
		}

		private void txSearch_GotFocus(object sender, EventArgs e)
		{
			txSearch.SelectAll();
		}

		private void txSearch_KeyUp(object sender, KeyEventArgs e)
		{
			if(e.KeyCode == Keys.Return)
			{
				doRequest();
			}
		}

		private void bnGo_Click(object sender, EventArgs e)
		{
			doRequest();
		}

		private void doRequest()
		{
			bnGo.Enabled = false;
			txSearch.Enabled = false;
			inputPanel.Enabled = false;
			module.GetRequestUrl(txSearch.Text, null);
			// The last argument marks a typed search, which makes a cancel show a message instead
			// of going back.
			doRequest(this.module, txSearch.Text, null, this.pnSearch.Enabled);
		}

		private void menuItem1_Click(object sender, EventArgs e)
		{
			doRequest();
		}

		/// <summary>
		/// With a saved list, the list is rebuilt in place; otherwise Back leaves the form.
		/// </summary>
		private void mnBack_Click(object sender, EventArgs e)
		{
			if(this.lastListItems != null) 
			{
				Program.WithCursor(delegate
				{
					this.renderList(null);
				}, Cursors.WaitCursor);
			}
			else
			{
				this.Close();
			}
		}

		private void fmModuleDetail_KeyDown(object sender, KeyEventArgs e)
		{
		}

		/// <summary>
		/// Page children and the list box are disposed before the designer components.
		/// </summary>
		protected override void Dispose( Boolean disposing )
		{
			this.DisposeContent();
			if( disposing && components != null )
			{
				components.Dispose();
			}

			base.Dispose( disposing );
		}
		
		/// <summary>
		/// mnBack starts as a child of mnAbout, so it is removed from whatever parent it has, not
		/// just from the main menu.
		/// </summary>
		private void removeMenu(MenuItem m)
		{
			if(m.Parent != null) 
			{
				m.Parent.MenuItems.Remove(m);
			}
		}

		/// <summary>
		/// Both shared items are detached before the main menu is cleared so setupMenus can add
		/// them again at the top level.
		/// </summary>
		private void clearMenus()
		{
			removeMenu(mnBack);
			removeMenu(mnAbout);
			this.mnMainMenu.MenuItems.Clear();
		}
		/// <summary>
		/// Set the defined module for this tab
		/// </summary>
		/// <param name="m"></param>
		public void setModule(Module m)
		{
			// ACTIVE and PUSHSTATIC modules hide the search bar and request with an empty term;
			// SEARCH shows the bar and only sets menus. Any other type leaves the form empty. An
			// exception here becomes a label on the page.
			this.module = m;
			try
			{
				this.Text = m.DisplayName;
				if(m.DisplayType.Equals(Module.DISPLAY_TYPE.ACTIVE)||m.DisplayType.Equals(Module.DISPLAY_TYPE.PUSHSTATIC))
				{
					this.pnSearch.Visible = false;
					this.inputPanel.Enabled = false;
					m.GetRequestUrl("", null);
					doRequest(m, "", null, false);
				}
				else if(m.DisplayType.Equals(Module.DISPLAY_TYPE.SEARCH))
				{
					this.pnSearch.Visible = true;
					setupMenus();
				}
			}
			catch(Exception ex)
			{
				Label l = new Label();
				Type t = ex.GetType();
				l.Text = t.FullName + " " + ex.Message;
				l.Width = this.pnContent.Width;
				l.Height = 150;
				this.addPageContentControl(l);
			}
		}

		/// <summary>
		/// A WebException adds its message and status to the remote-error text. Any other exception
		/// shows the URL, type name and message. A null exception adds nothing.
		/// </summary>
		private void AssignErrorLabel(Exception e, Panel target, String url)
		{
			Program.WithControl(target, delegate
			{
				if(e != null)
				{
					String message = Resources.RemoteError;
					Type t = e.GetType();
					if (e is WebException)
					{
						WebException we = (WebException) e;
						message += Resources.ErrorTechnicalPrefix + e.Message + " (" + we.Status + ")";
					}
					else
					{
						message = url + " " + t.FullName + " " + e.Message;
					}

					this.assignMessageLabel(target, message);
				}
			});
		}

		/// <summary>
		/// Stacks a 200-pixel label one pixel below the panel's last control, or at the top if the
		/// panel is empty.
		/// </summary>
		private void assignMessageLabel(Panel target, String message)
		{
			Label l = new Label();
			int cnt = target.Controls.Count;
			if (cnt == 0)
			{
				l.Top = 0;
			}
			else
			{
				l.Top = target.Controls[cnt - 1].Bottom + 1;
			}
			l.Text = message;
			l.Width = target.Width;
			l.Height = 200;
			target.Controls.Add(l);
		}

		private void AssignSearchCancelLabel(Panel target)
		{
			assignMessageLabel(target, Resources.SearchCancelledMessage);
		}

		/// <summary>
		/// Starts the request before replacing the menu with a Cancel item bound to this request;
		/// the listener or the renderer puts the Back and About items back.
		/// </summary>
		private void doRequest(Module m, String target, String key, bool isSearch)
		{
			String reqUrl = m.GetRequestUrl(target, key);

			this.txSearch.Enabled = false;
			this.bnGo.Enabled = false;
			this.pnContent.Controls.Clear();
			// The search bar stays disabled for modules that load without a search term.
			pnSearch.Enabled = !(module.DisplayType.Equals(Module.DISPLAY_TYPE.ACTIVE) || module.DisplayType.Equals(Module.DISPLAY_TYPE.PUSHSTATIC));
			WithXmlRequestDelegate del =
				delegate(XmlTextReader r)
				{
					this.RenderModuleResult(r);
				};
			XMLRequester req = Program.Server.GetModuleRequest(reqUrl, del);
			IAsynchListener l = new ModuleRequestAsynchListener(this, reqUrl, isSearch);
			req.assignListener(l);
			req.InitiateProcess();

			this.clearMenus();
			MenuItem cancelItem = new MenuItem();
			cancelItem.Text = Resources.Cancel;
			this.mnMainMenu.MenuItems.Add(cancelItem);
			EventHandler cancelHandler =
				delegate(Object o, EventArgs evt)
				{
					req.InitiateCancel();
				};
			cancelItem.Click += cancelHandler;
		}

		/// <summary>
		/// Scans the reply for the first page or list element and hands the reader to its renderer,
		/// which reads to the end. Each node read on the way clears the content and re-enables the
		/// search controls.
		/// </summary>
		private void RenderModuleResult(System.Xml.XmlReader r)
		{
			int pageStyleNodesFound = 0;

			while( r.Read() )
			{
				Program.WithControl(this.pnContent, delegate
				{
					this.pnContent.Controls.Clear();
					this.setupMenus();
					this.txSearch.Enabled = true;
					this.bnGo.Enabled = true;
				});

				if (r.NodeType.Equals(XmlNodeType.Element))
				{
					if (r.LocalName.Equals("page"))
					{
						pageStyleNodesFound = this.renderPage(r);
					}
					else if (r.LocalName.Equals("list"))
					{
						pageStyleNodesFound = this.renderList(r);
					}
				}
			}

			// No page or list found yields <page><para>no-results text</para></page>, rendered
			// through this same method. That page counts one element, so the recursion stops
			// there. A stale page returns -1 and gets no placeholder.
			if (pageStyleNodesFound == 0)
			{
				XmlDocument xd = new XmlDocument();
				XmlElement pageEl = xd.CreateElement("page");
				xd.AppendChild(pageEl);
				XmlElement paraEl = xd.CreateElement("para");
				xd.DocumentElement.AppendChild(paraEl);
				XmlText noResultsText = xd.CreateTextNode(Resources.ModuleNoResults);
				paraEl.AppendChild(noResultsText);
				XmlTextReader dummyXml = new XmlTextReader(new StringReader(xd.InnerXml));
				this.RenderModuleResult(dummyXml);
			}
		}

		public void setupMenus()
		{
			this.clearMenus();
			this.mnMainMenu.MenuItems.Add(this.mnBack);
			this.mnMainMenu.MenuItems.Add(this.mnAbout);
		}

		/// <summary>
		/// Passing null restores the saved list; a reader builds a new list from its elements.
		/// Returns the number of elements read.
		/// </summary>
		private int renderList(XmlReader r)
		{
			int cnt = 0;
			bool isNewList = r != null;

			Program.WithControl(this.pnContent, delegate
			{
				DisposeContent();
				this.lbOptions = new CustomListBox();
				this.lbOptions.Click +=
					delegate(object sender, EventArgs e)
					{
						this.ListItemSelected(e, (CustomListBox) sender);
					};
				this.lbOptions.KeyPress +=
					delegate(object sender, KeyPressEventArgs e)
					{
						if ((e.KeyChar == '\r'))
						{
							this.ListItemSelected(e, (CustomListBox) sender);

						}
					};
				this.lbOptions.Dock = DockStyle.Fill;
				this.pnContent.Controls.Remove(this.pnPageContent);
				this.pnContent.Controls.Remove(this.scPageContent);
				this.pnContent.Controls.Add(this.lbOptions);
				this.lbOptions.Focus();
				this.lbOptions.Tag = new ArrayList();
			});

			if(!isNewList)
			{
				// Restoring reuses the saved UrlKey list as Tag so row indexes still match.
				// Clearing the snapshot makes the next Back close the form.
				this.lbOptions.Tag = this.lastListItemsUrls;
				this.lbOptions.Items.AddRange(this.lastListItems);
				this.lastListItems = null;
				this.lastListItemsUrls = null;
				this.setupMenus();
			}
			else
			{
				String type = null;
				String url = null;
				String key = null;
				ArrayList urls = new System.Collections.ArrayList();
				ArrayList texts = new System.Collections.ArrayList();
				ArrayList types = new ArrayList();
				bool firstIteration = true;
				while( r.Read() )
				{
					Thread.Sleep(0);
					switch( r.NodeType )
					{
						// Each element sets the type, url and key used by the text that follows
						// it.
						case XmlNodeType.Element:
							type = r.Name;
							url = r.GetAttribute("url");
							key = r.GetAttribute("key");

							cnt ++;
							break;
						case XmlNodeType.Text:
							String text = r.ReadContentAsString();
							texts.Add(text);
							urls.Add(new UrlKey(url, key));
							types.Add(type);

							// The first row is shown at once, then rows go out in batches of five
							// with a 50 ms pause. The final loop sends any remainder; with seven
							// rows that is batches of 1, 5 and 1.
							if (texts.Count > 4 || firstIteration)
							{
								this.dumpListItems(this.lbOptions, types, texts, urls);
								if (firstIteration)
								{
									firstIteration = false;
								}
								else
								{
									Thread.Sleep(50);
								}
							}
							break;
					}
				}

				if (texts.Count > 0)
				{
					this.dumpListItems(this.lbOptions, types, texts, urls);
				}
			}

			return cnt;
		}

		/// <summary>
		/// Copies the caller's buffers and clears them before the hand-off, so the reading loop can
		/// keep filling them. Items whose type is cat become bold multiline rows; all others become
		/// link rows. URLs are appended to Tag in the same order as the rows to keep indexes
		/// aligned.
		/// </summary>
		private void dumpListItems(CustomListBox lbOptions, ArrayList typesList, ArrayList textsList, ArrayList urlsList)
		{
			ArrayList texts = (ArrayList) textsList.Clone();
			ArrayList urls = (ArrayList) urlsList.Clone();
			ArrayList types = (ArrayList) typesList.Clone();
			textsList.Clear();
			urlsList.Clear();
			typesList.Clear();
			Program.WithControl(lbOptions, delegate
			{
				ArrayList items = new ArrayList();
				for (int i = 0; i < texts.Count; i++)
				{
					if (types[i].Equals("cat"))
					{
						Font f = new Font(lbOptions.Font.Name, lbOptions.Font.Size, lbOptions.Font.Style | FontStyle.Bold);
						items.Add(new MultilineDrawingListItem(texts[i].ToString(), f, DrawUtil.GetFontLineHeight(f)));
					}
					else
					{
						items.Add(new LinkDrawingListItem(texts[i].ToString(), lbOptions.Font, DrawUtil.GetFontLineHeight(lbOptions.Font)));
					}
				}
				
				((ArrayList)lbOptions.Tag).AddRange(urls);
				lbOptions.Items.AddRange(items);
			});
		}

		/// <summary>
		/// The list is copied before the request starts so Back or a cancel can restore it. The
		/// selected index picks the matching UrlKey from Tag.
		/// </summary>
		private void ListItemSelected(EventArgs e, CustomListBox b)
		{
			int selectedIndex = b.SelectedIndex;
			// selectedIndex will -1 for no selection
			if (selectedIndex == -1)
			{
				return;
			}
			b.Enabled = false;
			this.lastListItems = new ArrayList(b.Items);
			this.lastListItemsUrls = new ArrayList((ArrayList) b.Tag);
			try
			{
				Object u = this.lastListItemsUrls[selectedIndex];

				if (u != null)
				{
					UrlKey uk = (UrlKey) u;
					this.module.GetRequestUrl(uk.URL, uk.Key);
					this.doRequest(this.module, uk.URL, uk.Key, false);
				}
			}
			finally
			{
				b.Enabled = true;
			}
		}

		/// <summary>
		/// Renders a page by stacking text controls and image boxes in reading order. Returns the
		/// count of elements, or -1 if a newer render has started.
		/// </summary>
		private int renderPage(XmlReader r)
		{
			int cnt = 0;
			resultDate = DateTime.Now.Ticks;
			int panelWidth = 32767;
			int panelHeight = 32767;
			Program.WithControl(this.pnContent, delegate
			{
				DisposeContent();

				pnPageContent.Dock = DockStyle.None;
				pnPageContent.AutoScroll = false;
				pnPageContent.Top = 0;
				scPageContent.Minimum = 0;
				scPageContent.Value = 0;
				scPageContent.Maximum = 0;
				pnPageContent.Width = pnContent.Width;
				pnContent.Controls.Add(pnPageContent);
				scPageContent.Dock = DockStyle.Right;
				// The scroll bar must not be disabled, otherwise it will not initialize properly
				scPageContent.Visible = false;
				pnContent.Controls.Add(scPageContent);
				// Image requests are sized to the space left beside the scroll bar.
				panelWidth = pnContent.ClientSize.Width - scPageContent.Width - 2;
				panelHeight = pnContent.ClientSize.Height - 16;
			});

			long mostRecentResultDate = resultDate;
			String type = null;
			while( r.Read() )
			{
				if(!this.resultDate.Equals(mostRecentResultDate))
				{
					Program.LogToConsole("Results ignored, new request");
					return -1;
				}

				Program.WithControlMethod method = null;
				switch( r.NodeType )
				{
					case XmlNodeType.Element:
						type = r.Name;
						// An image gets a loading placeholder at once, so later text lands below
						// it. A separate thread then fetches the bitmap.
						if (type.Equals("image") && r.GetAttribute("url") != null)
						{
							int refreshInterval = 0;
							String imageURL = r.GetAttribute("url");
							Image image = null;
							PictureBox pb = null;
							Program.WithControlMethod createImageLoadingPlaceholder =
								delegate
								{
									try
									{
										pb = new PictureBox();
										pb.SizeMode = PictureBoxSizeMode.CenterImage;
										pb.Image = this.getLoadingImagePlaceholder();
										pb.Height = pb.Image.Height;
										pb.Width = this.pnPageContent.Width;
										this.addPageContentControl(pb);
									}
									catch(ObjectDisposedException ode)
									{
										Program.LogToConsole(ode.Message + " " + ode.StackTrace.ToString());
									}
								};
							Program.WithControl(this.pnPageContent, createImageLoadingPlaceholder);
							ServerRequest.WithImageRequestDelegate imageRetriever =
								delegate(Bitmap i)
								{
									image = i;
									Program.WithControlMethod renderImage = delegate
									{
										try
										{
											int preHeight = pb.Height;
											// A null bitmap shows the error image.
											if(image == null)
											{
												image = this.getErrorImagePlaceholder();
											}
											if (Program.isServerScaling)
											{
												pb.SizeMode = PictureBoxSizeMode.CenterImage;
											}
											else
											{
												pb.SizeMode = PictureBoxSizeMode.StretchImage;
											}
											int imgW = image.Width;
											int imgH = image.Height;
											int pnlW = this.pnPageContent.Width;
											// Wide images are scaled to the panel width. A 480x320
											// image in a 230-pixel panel becomes 230x153.
											if (imgW > pnlW)
											{
												imgH = (int) (image.Height * (((float) pnlW) / (float) imgW));
												imgW = pnlW;
											}

											pb.Width = imgW;
											// Narrower images are centred: a 100-pixel image in a
											// 230-pixel panel gets Left 115-50 = 65.
											if (pb.Width < pnlW)
											{
												pb.Left = (pnlW / 2) - (pb.Width / 2);
											}

											pb.Height = imgH;
											pb.Image = image;
											System.Windows.Forms.Control.ControlCollection ctrls = pb.Parent.Controls;
											int i2 = ctrls.IndexOf(pb);
											// Every control below the image moves by the change in
											// height, and the page is then resized to fit the last
											// control.
											for(int j = i2 + 1; j < ctrls.Count; j++)
											{
												Control c = ctrls[j];
												c.Top = c.Top + (imgH - preHeight);
											}

											pb.Parent.Height = ctrls[ctrls.Count - 1].Bottom + getPageHeightFudgeFactor();
										}
										catch(Exception ex)
										{
											Program.LogToConsole(ex.Message + " " + ex.StackTrace.ToString());
										}
									};
									Program.WithControl(this.pnPageContent, renderImage);
								};
							Thread t = new Thread(delegate()
							{
								try
								{
									this.makeImageRequest(
										imageURL,
										panelWidth,
										panelHeight,
										imageRetriever);
									while(refreshInterval > 0)
									{
										Thread.Sleep(refreshInterval);
										if(Program.isDisposed(pb))
										{
											return;
										}
										this.makeImageRequest(
											imageURL,
											panelWidth,
											panelHeight,
											imageRetriever
											);
									}
								}
								catch(Exception)
								{
									Program.WithControl(
										this.pnPageContent,
										delegate
										{
											pb.Image = this.getErrorImagePlaceholder();
										});
								}
							});
							t.Start();
						}
						cnt ++;
						break;
					case XmlNodeType.Text:
						String capt = r.ReadContentAsString();
						// Text under a heading element is drawn bold. Blank text produces no
						// control, because addPageContentControl ignores null.
						bool isHeading = (type != null && type.Equals("heading"));
						if(capt != null)
						{
                
							String text = capt.Trim();
							if (method == null)
							{
								method = delegate
								{
									Control ctrl = null;
									if (text != null && text.Trim().Length > 0)
									{
										Font f = this.Font;
										if (isHeading)
										{
											f = new Font(f.Name, f.Size, f.Style | FontStyle.Bold);
										}
										ctrl = new TextRenderer(text, f);
										ctrl.Width = this.pnPageContent.Width;
										ctrl.Height = ((TextRenderer)ctrl).PreferredHeight;
									}
									this.addPageContentControl(ctrl);
								};
							}
							Program.WithControl(this.pnContent, method);
						}
						break;
				}
			}

			return cnt;
		}

		/// <summary>
		/// Removes and disposes page children one at a time from index 0, then disposes the list
		/// box and clears the field so renderers build afresh.
		/// </summary>
		private void DisposeContent()
		{
			Program.WithControl(this.pnPageContent, delegate
			{
				while (pnPageContent.Controls.Count > 0)
				{
					Control ctrl = pnPageContent.Controls[0];
					pnPageContent.Controls.RemoveAt(0);
					ctrl.Dispose();
				}
				if (lbOptions != null)
				{
					this.lbOptions.Dispose();
					this.lbOptions = null;
				}
			});
		}

		/// <summary>
		/// With server scaling on, the module and target size go with the request so the server
		/// returns a fitted image.
		/// </summary>
		private void makeImageRequest(String imageURL, int w, int h, ServerRequest.WithImageRequestDelegate imageRetriever)
		{
			if (!Program.isServerScaling)
			{
				Program.Server.makeImageRequest(imageURL, imageRetriever);
			}
			else
			{
				Program.Server.makeImageRequest(module, w, h, imageURL, imageRetriever);
			}
		}

		private Image getErrorImagePlaceholder()
		{
			return Resources.ImageLoadErrorImage;
		}

		private Image getLoadingImagePlaceholder()
		{
			return Resources.ImageLoadingImage;
		}

		/// <summary>
		/// A null or non-numeric value yields 0.
		/// </summary>
		private int GetRefreshInterval(String p)
		{
			if (p != null)
			{
				try
				{
					return Int32.Parse(p);
				}
				catch(FormatException fe)
				{
					Program.LogToConsole(fe.Message + " " + fe.StackTrace.ToString());
				}
			}
			return 0;
		}

		
	
		private void configurePageContentScroller()
		{
			// The Up and Down keys scroll by one page step.
			this.KeyDown += delegate(object sender, KeyEventArgs e)
			{
				if(e.KeyCode == Keys.Down)
				{
					this.scrollPageContent(scPageContent.LargeChange);
				}
				if(e.KeyCode == Keys.Up)
				{
					this.scrollPageContent(-scPageContent.LargeChange);
				}
			};
			pnPageContent.Resize +=
				delegate(object sender, EventArgs args)
				{
					// Ignored while the page panel is detached, as when a list is shown.
					if (pnPageContent == null || pnPageContent.Parent == null)
					{
						return;
					}
	    			
					int sizeDelta = pnPageContent.Height - this.pnContent.Height;
					// The first time the page outgrows the viewport, the scroll bar appears and
					// the page narrows to make room. Every child is then re-added at the new width
					// so text heights reflow.
					if(!scPageContent.Visible && sizeDelta > 0)
					{
						Control.ControlCollection ctrls = pnPageContent.Controls;
						Control[] wkCtrls = new Control[ctrls.Count];
						ctrls.CopyTo(wkCtrls, 0);
						ctrls.Clear();
						scPageContent.Visible = true;
						pnPageContent.Width = pnContent.Width - scPageContent.Width;
						for(int i = 0; i < wkCtrls.Length; i++)
						{
							Control ctrl = wkCtrls[i];
							ctrl.Width = pnPageContent.Width;
							if(ctrl is TextRenderer)
							{
								ctrl.Height = ((TextRenderer)ctrl).PreferredHeight;
							}
							addPageContentControl(ctrl);
						}
					}
					// The range follows the page height. Each page step is the visible height
					// minus 30, and Value follows the current offset.
					if (sizeDelta > 0)
					{
						scPageContent.SmallChange = 15;
						scPageContent.LargeChange = (pnContent.Height - 30);
						scPageContent.Maximum = pnPageContent.Height;
						scPageContent.Value = -pnPageContent.Top;
					}
				};
			
			this.scPageContent.ValueChanged +=
				delegate(object sender, EventArgs args)
				{
					// A Maximum of 0 means there is no page to scroll yet.
					if (scPageContent.Maximum == 0)
					{
						return;
					}
					pnPageContent.Top = -scPageContent.Value;
				};
		}

		/// <summary>
		/// Puts a control flush under the last child, hooks drag scrolling to it, and grows the
		/// panel to its bottom plus the fudge factor. That growth fires the Resize handler, which
		/// updates the scroll bar. A null control is skipped.
		/// </summary>
		private void addPageContentControl(Control control)
		{
			Program.WithControlMethod method = delegate
			{
				if (control != null)
				{
					int cnt = pnPageContent.Controls.Count;
					if (cnt == 0)
					{
						control.Top = 0;
					}
					else
					{
						control.Top = pnPageContent.Controls[cnt - 1].Bottom;
					}
					control.MouseDown +=
						new MouseEventHandler(this.control_MouseDown);
					control.MouseMove +=
						new MouseEventHandler(this.control_MouseMove);
					this.pnPageContent.Controls.Add(control);
					pnPageContent.Height = control.Bottom + getPageHeightFudgeFactor();
				}
			};
			Program.WithControl(this.pnPageContent, method);
		}

		private void control_MouseMove(object sender, MouseEventArgs e)
		{
			// Only a drag scrolls: a pen moves only while it touches the screen, a mouse also hovers.
			if(scPageContent.Visible && e.Button != MouseButtons.None)
			{
				Control c = (Control) sender;
				int curY = c.PointToScreen(new Point(e.X, e.Y)).Y;
				// From a start of 100 to 120 gives 20, which meets the threshold. The page scrolls
				// back by 20, and the start resets so the next step is measured from here.
				int deltaY = curY - startY;
				if(Math.Abs(deltaY) < MOTION_THRESHOLD) 
				{
					return;
				}
				scrollPageContent(-deltaY);
				startY = curY;
			}
		}

		private void scrollPageContent(int delta)
		{
			// Scrolling stops at either end, as far as the scroll bar's own thumb goes; a value past
			// Minimum or Maximum would throw.
			int last = Math.Max(scPageContent.Minimum, scPageContent.Maximum - scPageContent.LargeChange + 1);
			// With Maximum 600 and LargeChange 216 the furthest value is 385.
			scPageContent.Value = Math.Max(scPageContent.Minimum, Math.Min(last, scPageContent.Value + delta));
		}

		/// <summary>
		/// Records the screen Y where a drag begins, so drags across different child controls share
		/// one coordinate space.
		/// </summary>
		private void control_MouseDown(object sender, MouseEventArgs e)
		{
			Control c = (Control) sender;
			startY =  c.PointToScreen(new Point(e.X, e.Y)).Y;
		}

		/// <summary>
		/// Extra pixels kept below the last control of the page.
		/// </summary>
		private static int getPageHeightFudgeFactor()
		{
			return 15;
		}

		/// <summary>
		/// mnBack starts nested under mnAbout; setupMenus later puts both at the top level.
		/// </summary>
		private void InitializeComponent()
		{
			this.mnMainMenu = new System.Windows.Forms.MainMenu();
			this.mnAbout = new System.Windows.Forms.MenuItem();
			this.mnBack = new System.Windows.Forms.MenuItem();
			this.txSearch = new System.Windows.Forms.TextBox();
			this.pnSearch = new System.Windows.Forms.Panel();
			this.bnGo = new System.Windows.Forms.Button();
			this.pnContent = new System.Windows.Forms.Panel();
			this.pnSearch.SuspendLayout();
			this.SuspendLayout();
			// 
			// mnMainMenu
			// 
			this.mnMainMenu.MenuItems.Add(this.mnAbout);
			// 
			// mnAbout
			// 
			this.mnAbout.MenuItems.Add(this.mnBack);
			this.mnAbout.Text = "mnMenu";
			// 
			// mnBack
			// 
			this.mnBack.Text = "mnBack";
			this.mnBack.Click += new System.EventHandler(this.mnBack_Click);
			// 
			// txSearch
			// 
			this.txSearch.Anchor = (System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			this.txSearch.Location = new System.Drawing.Point(1, 1);
			this.txSearch.Name = "txSearch";
			this.txSearch.Size = new System.Drawing.Size(170, 21);
			this.txSearch.TabIndex = 0;
			this.txSearch.Text = "txSearch";
			// 
			// pnSearch
			// 
			this.pnSearch.Controls.Add(this.bnGo);
			this.pnSearch.Controls.Add(this.txSearch);
			this.pnSearch.Dock = System.Windows.Forms.DockStyle.Top;
			this.pnSearch.Location = new System.Drawing.Point(0, 0);
			this.pnSearch.Name = "pnSearch";
			this.pnSearch.Size = new System.Drawing.Size(240, 22);
			// 
			// bnGo
			// 
			this.bnGo.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.bnGo.Location = new System.Drawing.Point(172, 1);
			this.bnGo.Name = "bnGo";
			this.bnGo.Size = new System.Drawing.Size(66, 22);
			this.bnGo.TabIndex = 0;
			this.bnGo.Text = "bnGo";
			this.bnGo.Click += new System.EventHandler(this.bnGo_Click);
			// 
			// pnContent
			// 
			this.pnContent.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnContent.Location = new System.Drawing.Point(0, 22);
			this.pnContent.Name = "pnContent";
			this.pnContent.Size = new System.Drawing.Size(240, 246);
			// 
			// fmModuleDetail
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.pnContent);
			this.Controls.Add(this.pnSearch);
			this.KeyPreview = true;
			this.Menu = this.mnMainMenu;
			this.MinimizeBox = false;
			this.Name = "fmModuleDetail";
			this.Text = Resources.AppName;
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.fmModuleDetail_KeyDown);
			this.pnSearch.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
