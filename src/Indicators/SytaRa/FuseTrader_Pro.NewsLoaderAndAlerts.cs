/*
 * Manages a chart-header panel and a news alert feature for the indicator. On chart tab changes it
 * builds the panel or tears it down. Zero or negative bracket tick settings get defaults. Weekly
 * economic events come from an XML feed, with an in-memory cache, a shared disk cache and a
 * failure backoff. Parsed events are filtered into an alert list and merged per time into a
 * drawing list. A ten-second dispatcher timer raises one stacked popup for newly due high-impact
 * events, and the red badge shows the next pending event.
 */
using System.Linq;

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{

	public partial class FuseTrader_Pro : Indicator
	{
		/// <summary>
		/// Detaches the header elements and rows this panel added, then clears IsRunning and
		/// refreshes layout. Each removal has its own try, so one failure does not stop the rest.
		/// If ContentScroller exists but is no longer in the grid, the panel counts as already gone
		/// and only the flag is cleared.
		/// </summary>
		private void RemovePanel()
		{
			if(!IsRunning || HeaderGrid==null) return;

			if(ContentScroller!=null && !HeaderGrid.Children.Contains(ContentScroller))
			{
				IsRunning=false;
				return;
			}

			// Tagged children and their rows are collected first and removed after the loop,
			// because the Children collection cannot be changed while it is being enumerated.
			var taggedChildren=new System.Collections.Generic.List<System.Windows.UIElement>();
			var blankRows=new System.Collections.Generic.List<System.Windows.Controls.RowDefinition>();
			try
			{
				foreach(System.Windows.UIElement child in HeaderGrid.Children)
				{
					var fe=child as System.Windows.FrameworkElement;
					// A child counts as added by the panel when it carries the attach marker tag.
					// Its row is queued for removal only when that row's MinHeight is exactly
					// 0.00123, so rows without that height stay in the host grid.
					if(fe!=null && fe.Tag!=null && fe.Tag.ToString()=="__FTP_ATTACH_OK__")
					{
						taggedChildren.Add(child);
						var rowIndex=System.Windows.Controls.Grid.GetRow(child);
						// Grid.GetRow can return an index the RowDefinitions collection no longer
						// has, so the index is range-checked before use.
						if(rowIndex>=0 && rowIndex<HeaderGrid.RowDefinitions.Count)
						{
							var rowDef=HeaderGrid.RowDefinitions[rowIndex];
							// Several tagged children can sit in the same row, so each row is
							// queued once.
							if(rowDef.MinHeight==0.00123 && !blankRows.Contains(rowDef)) blankRows.Add(rowDef);
						}
					}
				}
			} 
			catch
			{
			}

			try
			{
				// Named elements are removed first, then the named rows, and last the collected
				// tagged children and marker rows.
				if(ContentScroller!=null) HeaderGrid.Children.Remove(ContentScroller);
			} 
			catch
			{
			}

			try
			{
				if(CollapseButton!=null) HeaderGrid.Children.Remove(CollapseButton);
			} 
			catch
			{
			}

			try
			{
				if(ContentGrid!=null) HeaderGrid.Children.Remove(ContentGrid);
			} 
			catch
			{
			}

			try
			{
				if(HeaderBorder!=null) HeaderGrid.Children.Remove(HeaderBorder);
			} 
			catch
			{
			}

			try
			{
				if(FooterBorder!=null) HeaderGrid.Children.Remove(FooterBorder);
			} 
			catch
			{
			}

			try
			{
				if(FooterRow!=null) HeaderGrid.RowDefinitions.Remove(FooterRow);
			} 
			catch
			{
			}

			try
			{
				if(HeaderRow!=null) HeaderGrid.RowDefinitions.Remove(HeaderRow);
			} 
			catch
			{
			}

			try
			{
				if(NewsRowSecond!=null) HeaderGrid.RowDefinitions.Remove(NewsRowSecond);
			} 
			catch
			{
			}

			try
			{
				if(NewsRowThird!=null) HeaderGrid.RowDefinitions.Remove(NewsRowThird);
			} 
			catch
			{
			}

			try
			{
				if(FourthRow!=null) HeaderGrid.RowDefinitions.Remove(FourthRow);
			} 
			catch
			{
			}

			try
			{
				if(FifthRow!=null) HeaderGrid.RowDefinitions.Remove(FifthRow);
			} 
			catch
			{
			}

			foreach(var child in taggedChildren)
				try
				{
					HeaderGrid.Children.Remove(child);
				}
				catch
				{
				}

			foreach(var rowDef in blankRows)
				try
				{
					HeaderGrid.RowDefinitions.Remove(rowDef);
				} 
				catch
				{
				}

			// Cleared even when some removals failed, so the next tab change can rebuild the
			// panel.
			IsRunning=false;
			try
			{
				RefreshLayout();
			} 
			catch
			{
			}
		}


		/// <summary>
		/// Compares the ChartControl of the window's selected tab with this indicator's own. Any
		/// null along the window, tab control, tab item and ChartTab chain gives false.
		/// </summary>
		bool IsOwnChartSelected(NinjaTrader.Gui.Chart.Chart w)
		{
			var tabItem=((w!=null && w.MainTabControl!=null)?(w.MainTabControl.SelectedItem as System.Windows.Controls.TabItem):null);
			var tab=(tabItem==null)?null:(tabItem.Content as NinjaTrader.Gui.Chart.ChartTab);
			return tab!=null && tab.ChartControl==ChartControl;
		}
		/// <summary>
		/// SelectionChanged is a routed event, so selectors nested inside the tab content bubble
		/// their own changes up to here. The e.Source check keeps only changes made by the tab
		/// control itself.
		/// </summary>
		void OnChartTabSelectionChanged(object s,System.Windows.Controls.SelectionChangedEventArgs e)
		{
			try
			{
				if(e.Source!=s) return;
				if(IsDragging) return;
				if(ChartControl==null || HeaderGrid==null) return;

				var chartWindow=System.Windows.Window.GetWindow(ChartControl.Parent) as NinjaTrader.Gui.Chart.Chart;
				if(chartWindow==null) return;

				// This flag guards against re-entry while the panel is rebuilt or torn down. The
				// finally block always clears it, even when BuildPanel or RemovePanel throws.
				IsDragging=true;
				try
				{
					// The panel is built when this chart's tab is selected, or when the window has
					// no tab control or at most one tab. Otherwise it is removed only if
					// activeContent (read under gridLock) is this instance's overlayGrid; if not,
					// only IsRunning is cleared and another instance's content is left alone.
					if(IsOwnChartSelected(chartWindow) || chartWindow.MainTabControl==null || chartWindow.MainTabControl.Items.Count<=1)
					{
						BuildPanel();
					} 
					else
					{
						bool ownsContent;
						lock(gridLock)
						{
							ownsContent=activeContent==overlayGrid;
						}
						if(ownsContent)
						{
							RemovePanel();
						} 
						else
							IsRunning=false;
					}
				} 
				finally
				{
					IsDragging=false;
				}
			} 
			catch
			{
			}
		}

		/// <summary>
		/// Replaces zero or negative values for all five BP sets: stop becomes 20 ticks and first
		/// target 40 ticks. Positive values are kept, so BP3_T1Ticks of -5 becomes 40 while 12
		/// stays 12.
		/// </summary>
		void EnsureDefaultTicks()
		{
			if(BP1_StopTicks<=0) BP1_StopTicks=20;
			if(BP1_T1Ticks<=0) BP1_T1Ticks=40;
			if(BP2_StopTicks<=0) BP2_StopTicks=20;
			if(BP2_T1Ticks<=0) BP2_T1Ticks=40;
			if(BP3_StopTicks<=0) BP3_StopTicks=20;
			if(BP3_T1Ticks<=0) BP3_T1Ticks=40;
			if(BP4_StopTicks<=0) BP4_StopTicks=20;
			if(BP4_T1Ticks<=0) BP4_T1Ticks=40;
			if(BP5_StopTicks<=0) BP5_StopTicks=20;
			if(BP5_T1Ticks<=0) BP5_T1Ticks=40;
		}
		#region FTP ForexFactory News Loader + NewsAlert Helpers
		/// <summary>
		/// Static, so every instance reads and writes one file in the NinjaTrader user data folder.
		/// </summary>
		static string GetCacheFilePath() {return System.IO.Path.Combine(NinjaTrader.Core.Globals.UserDataDir,"fuseTrader-cache.txt");}
		/// <summary>
		/// The first line holds the fetch time as DateTime ticks and the rest is the raw XML. The
		/// data goes to a .tmp file first and is then moved over the main file, so the main path
		/// only ever holds a fully written file. Errors are swallowed and leave the old cache in
		/// place.
		/// </summary>
		static void WriteCache(string xml,System.DateTime fetched)
		{
			lock(cacheFileLock)
			{
				try
				{
					var path=GetCacheFilePath();
					var tmp=path+".tmp";
					System.IO.File.WriteAllText(tmp,fetched.Ticks.ToString()+"\n"+xml);
					if(System.IO.File.Exists(path)) System.IO.File.Delete(path);
					System.IO.File.Move(tmp,path);
				} 
				catch
				{
				}
			}
		}
		/// <summary>
		/// Splits at the first newline. The header must be non-empty and parse as a long, otherwise
		/// the file is deleted and false is returned. nl&lt;=0 covers both no newline (-1) and an
		/// empty first line (0). Any read or parse exception also deletes the file and resets both
		/// outputs.
		/// </summary>
		static bool TryReadCache(out string xml,out System.DateTime fetched)
		{
			xml=null; fetched=System.DateTime.MinValue;
			lock(cacheFileLock)
			{
				var path=GetCacheFilePath();
				try
				{
					if(!System.IO.File.Exists(path)) return false;
					var raw=System.IO.File.ReadAllText(path);
					var nl=raw.IndexOf('\n');
					long ticks;
					if(nl<=0 || !long.TryParse(raw.Substring(0,nl).Trim(),out ticks))
					{
						try{System.IO.File.Delete(path);}catch{}
						return false;
					}
					// Ticks outside DateTime's range throw here, and the catch treats that as a
					// corrupt cache. The kind is Unspecified, and RefreshNews compares it with
					// local DateTime.Now.
					fetched=new System.DateTime(ticks);
					xml=raw.Substring(nl+1);
					return true;
				}
				catch(System.Exception)
				{
					try{System.IO.File.Delete(path);}catch{}
					xml=null; fetched=System.DateTime.MinValue;
					return false;
				}
			}
		}
		/// <summary>
		/// Reads each event element under the weeklyevents root into an item. XmlResolver is null,
		/// so no external resources are fetched while loading. Malformed XML throws from LoadXml,
		/// and callers catch it.
		/// </summary>
		static System.Collections.Generic.List<FTPNewsEventItem> ParseNewsXml(string xml)
		{
			var doc=new System.Xml.XmlDocument();
			doc.XmlResolver=null;
			doc.LoadXml(xml);
			var nodes=doc.SelectNodes("/weeklyevents/event");
			var list=new System.Collections.Generic.List<FTPNewsEventItem>();
			if(nodes!=null)
				foreach(System.Xml.XmlNode n in nodes)
				{
					var impactNode=n.SelectSingleNode("impact");
					var impact=(impactNode==null)?null:impactNode.InnerText.Trim();
					// A missing date, time, title or country child yields null for that field.
					var dt=n.SelectSingleNode("date")!=null?n.SelectSingleNode("date").InnerText:null;
					var tm=n.SelectSingleNode("time")!=null?n.SelectSingleNode("time").InnerText:null;
					var ti=n.SelectSingleNode("title")!=null?n.SelectSingleNode("title").InnerText:null;
					var cur=n.SelectSingleNode("country")!=null?n.SelectSingleNode("country").InnerText.Trim():null;
					if(string.IsNullOrEmpty(dt) || string.IsNullOrEmpty(tm)) continue;
					// Events without a date or time, or with a time such as "All Day", are skipped.
					System.DateTime parsed;
					// The date must be month-day-year and the time a 12-hour value with an AM/PM
					// designator.
					if(!System.DateTime.TryParseExact(dt+" "+tm,"MM-dd-yyyy h:mmtt",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out parsed)) continue;
					// Feed times are treated as UTC and converted to NinjaTrader's configured time
					// zone, or the machine zone if none is set. For example, 13:30 UTC becomes
					// 08:30 in a zone five hours behind.
					var utcTime=System.DateTime.SpecifyKind(parsed,System.DateTimeKind.Utc);
					var ntTimeZone=(NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo!=null)?NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo:System.TimeZoneInfo.Local;
					var converted=System.TimeZoneInfo.ConvertTimeFromUtc(utcTime,ntTimeZone);
					list.Add(new FTPNewsEventItem{Time=converted,Headline=string.IsNullOrEmpty(cur)?ti:(cur+" "+ti),Impact=impact,Country=cur});
				}
			return list;
		}

		/// <summary>
		/// The first call fixes a time three minutes ahead, and later calls return that same value.
		/// The field is static, so all test events across instances share one fixed time, their
		/// countdown runs down, and their dedup keys stay stable.
		/// </summary>
		static System.DateTime GetPlaceholderEventTime()
		{
			lock(placeholderTimeLock)
			{
				if(!placeholderEventTime.HasValue) placeholderEventTime=NinjaTrader.Core.Globals.Now.AddMinutes(3);
				return placeholderEventTime.Value;
			}
		}

		/// <summary>
		/// Under downloadLock it tries these sources in order: memory cache under 60 minutes old,
		/// disk cache under 60 minutes old, a hold period after failures, then a network download.
		/// Each source that yields data recomputes the alert and line lists. Test mode bypasses all
		/// of them.
		/// </summary>
		void RefreshNews()
		{
			if(DebugLogging) Print("[NEWS][DIAG] bmy chart="+BuildLogPrefix()+" NewsAlertTestMode="+NewsAlertTestMode+" NewsAlertsEnabled="+NewsAlertsEnabled);
			if(NewsAlertTestMode) {LoadTestEvents();return;}
			lock(downloadLock)
				try
				{
					// In-memory cache still fresh.
					if((System.DateTime.Now-cacheTimestamp).TotalMinutes<60 && cachedEvents.Count>0)
					{
						UpdateFilteredEvents();
						GroupEventsByTime();
						IsNewsDataReady=true;
						return;
					}

					// Re-check disk cache when memory cache is expired or empty.
					string cachedXml;
					System.DateTime cachedTime;
					bool haveCache=TryReadCache(out cachedXml,out cachedTime);
					// The disk timestamp was stored from DateTime.Now, so its age is measured in
					// local time too.
					if(haveCache && (System.DateTime.Now-cachedTime).TotalMinutes<60)
					{
						try
						{
							cachedEvents=ParseNewsXml(cachedXml);
							cacheTimestamp=cachedTime;
							UpdateFilteredEvents();
							GroupEventsByTime();
							IsNewsDataReady=true;
							if(DebugLogging) Print("[NEWS] Disk cache loaded, age="+cachedTime.ToString());
							return;
						}
						catch(System.Exception exc)
						{
							Print("[NEWS] Cache parse error: "+exc.Message);
							// Prevents the backoff branch below from parsing the same broken XML
							// again.
							haveCache=false;
						}
					}

					// If last network attempt failed, keep the same news for a limited time instead of hammering FF with repeated requests.
					if(downloadFailures>0)
					{
						// The hold starts at 15 minutes and doubles per failure, capped at 120:
						// 15, 30, 60, 120, 120. With three failures it is 15*2^2 = 60 minutes.
						double hold=System.Math.Min(15d*System.Math.Pow(2,downloadFailures-1),120d);
						if((System.DateTime.Now-lastFailureTime).TotalMinutes<hold)
						{
							if(cachedEvents.Count==0 && haveCache)
							{
								try
								{
									cachedEvents=ParseNewsXml(cachedXml);
									cacheTimestamp=cachedTime;
								} 
								catch
								{
								}
							}
							UpdateFilteredEvents();
							GroupEventsByTime();
							// Ready only if some events exist, whether already in memory or parsed
							// from a stale disk cache.
							IsNewsDataReady=cachedEvents.Count>0;
							if(DebugLogging) Print("[NEWS] Holding last news event after FF error. RetryInMin="+hold.ToString("F1"));
							return;
						}
					}

					// A 15000 ms timeout is passed to TimeoutWebClient. A download or parse
					// exception in this block goes to the catch below and counts as a failure.
					using(var wc=new TimeoutWebClient(15000))
					{
						wc.Headers.Add("User-Agent",FF_USER_AGENT);
						var xml=wc.DownloadString(FF_WEEK_XML_URL);
						cachedEvents=ParseNewsXml(xml);
						cacheTimestamp=System.DateTime.Now;
						// The failure count resets only after the download and the parse both
						// succeed, before the disk cache is written.
						downloadFailures=0;
						WriteCache(xml,cacheTimestamp);
						UpdateFilteredEvents();
						GroupEventsByTime();
						IsNewsDataReady=true;
						if(DebugLogging) Print("[NEWS] Network load ok");
					}
				} 
				catch(System.Exception exc)
				{
					// Records the failure for the backoff, with the same wait formula as the hold.
					// Events already in memory are still published, so an outage does not blank
					// the chart.
					downloadFailures++;
					lastFailureTime=System.DateTime.Now;
					double wait=System.Math.Min(15d*System.Math.Pow(2,downloadFailures-1),120d);
					Print("[NEWS] Load error #"+downloadFailures.ToString()+"; next attempt in "+wait.ToString("F1")+" min. Detail="+exc.Message);
					if(cachedEvents.Count>0)
					{
						UpdateFilteredEvents();
						GroupEventsByTime();
						IsNewsDataReady=true;
					}
				}
		}

		/// <summary>
		/// newsEvents holds only the events ShouldAlertNews accepts; the alert timer reads this
		/// list.
		/// </summary>
		void UpdateFilteredEvents()
		{
			newsEvents=cachedEvents.Where(ShouldAlertNews).ToList();
		}

		/// <summary>
		/// Merges events that ShouldDrawNewsLine accepts into one item per exact time. The item's
		/// impact is high if any event is high, else medium if any is medium, else IMPACT_OTHER.
		/// Only headlines at that impact are kept. Example: at 08:30, a high USD and a medium CAD
		/// event give a high item with only the USD line. If no event matches the chosen impact
		/// exactly, the headline is empty and the country is "-".
		/// </summary>
		void GroupEventsByTime()
		{
			var lineEvents=cachedEvents.Where(ShouldDrawNewsLine).ToList();
			var collapsedEvents=new System.Collections.Generic.List<FTPNewsEventItem>();
			foreach(var timeGroup in lineEvents.GroupBy(a=>a.Time))
			{
				var hasHighImpact=timeGroup.Any(a=>a.Impact==IMPACT_HIGH);
				var collapsedImpact=hasHighImpact?IMPACT_HIGH:(timeGroup.Any(a=>a.Impact==IMPACT_MEDIUM)?IMPACT_MEDIUM:IMPACT_OTHER);
				var headlines=timeGroup.Where(a=>a.Impact==collapsedImpact)
					.Select(a=>(a.Country??"").ToUpperInvariant()+": "+(a.Headline??"").Trim()).ToList();
				var country=timeGroup.Where(a=>a.Impact==collapsedImpact)
					.Select(a=>(a.Country??"").ToUpperInvariant()).FirstOrDefault()??"-";
				collapsedEvents.Add(new FTPNewsEventItem
				{
					Time=timeGroup.Key,
					Headline=string.Join(" | ",headlines),
					TooltipText=string.Join("\n",headlines),
					Impact=collapsedImpact,
					Country=country
				});
			}
			groupedEvents=collapsedEvents;
		}

		/// <summary>
		/// Replaces newsEvents with a fixed list and leaves cachedEvents untouched. groupedEvents
		/// copies the list without grouping, so the four events at the placeholder time stay four
		/// separate items.
		/// </summary>
		void LoadTestEvents()
		{
			newsEvents=new System.Collections.Generic.List<FTPNewsEventItem>
			{
				new FTPNewsEventItem{Time=System.DateTime.Today.AddHours(10),Headline="UK: GDP m/m",Impact=IMPACT_HIGH,Country="GBP"},
				new FTPNewsEventItem{Time=System.DateTime.Today.AddHours(14).AddMinutes(30),Headline="U.S.: President Trump signs \"one big and beautiful\" tax and spending cuts package into law",Impact=IMPACT_HIGH,Country="USD"},
				new FTPNewsEventItem{Time=System.DateTime.Today.AddHours(11),Headline="EUR: ECB Press Conference",Impact=IMPACT_MEDIUM,Country="EUR"},
				new FTPNewsEventItem{Time=System.DateTime.Today.AddHours(16),Headline="USD: Fed Chair Powell Testimony",Impact=IMPACT_OTHER,Country="USD"},
				new FTPNewsEventItem{Time=GetPlaceholderEventTime(),Headline="JPY: BoJ Governor Speech",Impact=IMPACT_HIGH,Country="JPY"},
				new FTPNewsEventItem{Time=GetPlaceholderEventTime(),Headline="AUD: RBA Gov Bullock Speaks",Impact=IMPACT_HIGH,Country="AUD"},
				new FTPNewsEventItem{Time=GetPlaceholderEventTime(),Headline="EUR: ECB President Lagarde Speaks",Impact=IMPACT_HIGH,Country="EUR"},
				new FTPNewsEventItem{Time=GetPlaceholderEventTime(),Headline="USD: Federal Budget Balance",Impact=IMPACT_HIGH,Country="USD"}
			};
			groupedEvents=new System.Collections.Generic.List<FTPNewsEventItem>(newsEvents);
			IsNewsDataReady=true;
			if(DebugLogging) Print("[NEWS] Test news list enabled on "+BuildLogPrefix()+". Events="+newsEvents.Count.ToString());
		}

		/// <summary>
		/// Creates the timer only once, with a 10-second interval. A DispatcherTimer raises Tick on
		/// the dispatcher of the thread that created it.
		/// </summary>
		void EnsureAlertTimer()
		{
			if(NewsAlertTimer!=null) return;
			NewsAlertTimer=new System.Windows.Threading.DispatcherTimer();
			NewsAlertTimer.Interval=System.TimeSpan.FromSeconds(10);
			NewsAlertTimer.Tick+=OnAlertTimerTick;
		}
		bool AnyNewsFeatureEnabled()
		{
			return NewsAlertsEnabled || NewsLinesEnabled || RedNewsListEnabled || NewsAlertLockEnabled;
		}

		/// <summary>
		/// Starts news monitoring when any news feature is enabled, otherwise stops it.
		/// </summary>
		void UpdateNewsState()
		{
			if(AnyNewsFeatureEnabled()) StartNewsMonitoring(); else StopNewsMonitoring();
		}
		/// <summary>
		/// Does nothing without a chart. Otherwise it starts a background load when data is not
		/// ready and starts the timer if it is stopped. Repeated calls reuse one timer.
		/// </summary>
		void StartNewsMonitoring()
		{
			if(ChartControl==null)
			{
				if(DebugLogging) Print("[NEWS] EnsureRuntime skipped null chart on "+BuildLogPrefix());
				return;
			}
			EnsureAlertTimer();
			if(!IsNewsDataReady) System.Threading.Tasks.Task.Run(new System.Action(RefreshChartSafely));
			if(!NewsAlertTimer.IsEnabled) NewsAlertTimer.Start();
			if(DebugLogging) Print("[NEWS][RUNTIME] ensure chart="+BuildLogPrefix()+" dataReady="+IsNewsDataReady+" timerEnabled="+NewsAlertTimer.IsEnabled+" NewsAlertTestMode="+NewsAlertTestMode);
		}
		/// <summary>
		/// Only stops the timer. Loaded events and alert keys are kept for a later restart.
		/// </summary>
		void StopNewsMonitoring()
		{
			if(DebugLogging) Print("[NEWS] StopRuntime "+BuildLogPrefix());
			NewsAlertTimer?.Stop();
		}
		/// <summary>
		/// Runs on every timer tick. The red list is rebuilt at most every 55 seconds. Alerts are
		/// checked only when they are enabled and data is ready.
		/// </summary>
		void OnAlertTimerTick(object sender,System.EventArgs e)
		{
			var alertTime=NinjaTrader.Core.Globals.Now;

			// Refresh the news list periodically if overlay mode is active
			if(RedNewsListEnabled && IsNewsDataReady)
			{
				if((alertTime-lastRedNewsRefresh).TotalSeconds>=55)
				{
					try{RebuildNewsList();}catch{}
					lastRedNewsRefresh=alertTime;
				}
			}

			if(!NewsAlertsEnabled || !IsNewsDataReady) return;

			// --- Collect all new high-impact events within the alert window ---
			var newAlerts=new System.Collections.Generic.List<(FTPNewsEventItem evt,int minsLeft)>();
			foreach(var evt in newsEvents)
			{
				if(evt.Impact!=IMPACT_HIGH) continue;
				var diff=evt.Time-alertTime;
				// Keeps events strictly in the future and at most AlertMinutesBefore minutes away.
				// With a setting of 5, an event 4m10s ahead qualifies and minsLeft rounds up to 5.
				if(diff.TotalSeconds<=0 || diff.TotalMinutes>AlertMinutesBefore) continue;

				// Atomic dedup keyed on event time + headline
				var key=evt.Time.Ticks+"|"+evt.Headline;
				bool firstClaim;
				// Add returns true only for the first claim of a key, so each event alerts once no
				// matter how many ticks see it.
				lock(alertedKeysLock) firstClaim=alertedKeys.Add(key);
				if(DebugLogging) Print("[NEWS] Alert check on "+BuildLogPrefix()+" key="+key+" firstClaim="+firstClaim);
				if(firstClaim) newAlerts.Add((evt,(int)System.Math.Ceiling(diff.TotalMinutes)));
			}

			// --- Show one popup with all new events stacked ---
			if(newAlerts.Count>0)
				ShowNewsPopup(newAlerts.Select(a=>a.evt).ToList(),newAlerts.Min(a=>a.minsLeft));
		}

		/// <summary>
		/// Adds this instance to the shared registry of news hosts.
		/// </summary>
		void RegisterInstance()
		{
			// The Contains check keeps repeated registration from adding duplicates. The count
			// logged below is read outside the lock.
			lock(instanceLock)
			{
				if(!activeInstances.Contains(this)) activeInstances.Add(this);
			}
			if(DebugLogging) Print("[NEWS] Register on "+BuildLogPrefix()+" hosts="+activeInstances.Count.ToString());
		}

		/// <summary>
		/// Removes this instance from the shared registry of news hosts.
		/// </summary>
		void UnregisterInstance()
		{
			// Removes this instance from the registry before releasing the chart lock; errors from
			// the release are swallowed.
			lock(instanceLock) activeInstances.Remove(this);
			try{ReleaseChartLock();}catch{}
			if(DebugLogging) Print("[NEWS] Unregister "+BuildLogPrefix());
		}
		#endregion
		#region FTP News Alert Overlay

		/// <summary>
		/// Updates the red news badge with the next upcoming event, or hides it when there is nothing to show.
		/// </summary>
		void UpdateRedNewsBanner()
		{
			// pendingNews is read once into a local, so a replacement of the field during this
			// method does not mix two lists. The next event is the first one in list order whose
			// time is after now.
			if(HoverBorderB==null || HoverTextA==null || HoverBorderC==null) return;
			var listSnapshot=pendingNews;
			if(!RedNewsListEnabled || listSnapshot==null || listSnapshot.Count==0)
			{
				HoverBorderB.Visibility=System.Windows.Visibility.Collapsed;
				try{if(NewsListPopup!=null && NewsListPopup.IsOpen) NewsListPopup.IsOpen=false;}catch{}
				return;
			}
			var now=NinjaTrader.Core.Globals.Now;
			var next=listSnapshot.FirstOrDefault(a=>a.Time>now);
			System.TimeSpan remainder;
			string cText;
			System.Windows.Media.Color fg,bg,border;
			bool show=true;
			if(next==null)
			{
				cText=PL_NO_NEWS_TEXT;
				show=false;
				fg=System.Windows.Media.Color.FromRgb(111,118,130);
				bg=System.Windows.Media.Colors.Transparent;
				border=System.Windows.Media.Color.FromRgb(58,61,70);
			}
			else
			{
				remainder=next.Time-now;
				// Inside the alert window the badge shows the country, whole minutes and two-digit
				// seconds on red. For example, USD at 3m07s ahead reads "USD 3 07". Further out it
				// shows the event's HH:mm in pink; with no upcoming event it shows PL_NO_NEWS_TEXT
				// in grey. In the red and grey cases, show is false and HoverBorderD is collapsed.
				if(remainder.TotalMinutes<=AlertMinutesBefore)
				{
					cText=(next.Country+" "+((int)remainder.TotalMinutes).ToString()+" "+remainder.Seconds.ToString("00")).Trim().ToUpperInvariant();
					fg=System.Windows.Media.Colors.White;
					bg=System.Windows.Media.Color.FromRgb(192,57,43);
					border=System.Windows.Media.Color.FromRgb(192,57,43);
					show=false;
				} 
				else
				{
					cText=next.Time.ToString("HH:mm");
					fg=System.Windows.Media.Color.FromRgb(240,149,149);
					bg=System.Windows.Media.Color.FromArgb(36,224,70,70);
					border=System.Windows.Media.Color.FromRgb(122,44,44);
				}
			}
			HoverTextA.Text=cText;
			HoverTextA.Foreground=new System.Windows.Media.SolidColorBrush(fg);
			HoverBorderC.Background=new System.Windows.Media.SolidColorBrush(bg);
			HoverBorderC.BorderBrush=new System.Windows.Media.SolidColorBrush(border);
			// Counts every pending item, including ones already past.
			if(HoverTextB!=null) HoverTextB.Text=listSnapshot.Count.ToString();
			if(HoverBorderD!=null) HoverBorderD.Visibility=show?System.Windows.Visibility.Visible:System.Windows.Visibility.Collapsed;
			HoverBorderB.Visibility=System.Windows.Visibility.Visible;
		}

		#endregion
	}
}
