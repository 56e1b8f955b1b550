// Stand-in for the Xamarin.Forms Android renderers: instead of drawing, the visible page is printed
// on the console (title, label texts, numbered items a finger can use) whenever the main loop goes
// idle and the page looks different, and console commands raise what a touch would raise.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace DeviceHost
{
    public static class ConsoleRenderer
    {
        /// <summary>
        /// Every page is laid out at this fixed size, whatever the screen, whereas Android's
        /// renderers use the real window size.
        /// </summary>
        public const double ScreenWidth = 360, ScreenHeight = 780;
        const string Separator = "----------------------------------------";
        const string Help = "commands: N (tap item N), N text (type into entry N), N k (pick item k of picker N), menu, back, quit";

        sealed class Item { public Func<string, bool> Use; public bool Enabled; }
        sealed class WebState { public WebViewSource Source; public string SourceUrl, SourceHtml, Url, Html, Error; public bool Loading; public int Generation; }

        static Application _app;
        static MainLoop _loop;
        static string _printed;
        static List<Item> _items = new List<Item>();
        static readonly ConditionalWeakTable<WebView, WebState> Webs = new ConditionalWeakTable<WebView, WebState>();
        static readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> Rows = new ConditionalWeakTable<ItemsView, Dictionary<object, View>>();
        static readonly HttpClient Http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });

        /// <summary>Shows the app on the console screen: prints on idle, takes the screen commands.</summary>
        public static void Attach(Application app)
        {
            if (_loop != null) _loop.Idle -= Refresh;
            _app = app;
            _printed = null;
            _loop = MainLoop.Current;
            if (_loop != null) _loop.Idle += Refresh;
            ConsoleScreen.CommandHandler = Handle;
        }

        /// <summary>What the screen shows now (runs on the main loop).</summary>
        public static string Render() => OnLoop(Build);

        /// <summary>A screen command, as typed on the console (runs on the main loop).</summary>
        public static void Run(string command) => OnLoop(() => { Handle(command); return true; });

        static T OnLoop<T>(Func<T> f)
        {
            var loop = MainLoop.Current;
            return loop == null || !loop.IsRunning || Thread.CurrentThread == loop.Thread ? f() : loop.Invoke(f).GetAwaiter().GetResult();
        }

        static void Refresh()
        {
            if (ConsoleScreen.HasOpenQuestion) return; // a dialog covers the page until it is answered
            try
            {
                var text = Build();
                if (text != _printed) { _printed = text; ConsoleScreen.Print(text); }
            }
            catch (Exception e) { ConsoleScreen.Print("render failed: " + e); }
        }

        static void Handle(string line)
        {
            line = (line ?? "").Trim();
            if (line.Length == 0) return;
            Refresh();
            var app = _app ?? Application.Current;
            var parts = line.Split(new[] { ' ' }, 2);
            if (line == "quit") MainLoop.Current?.Quit();
            else if (line == "menu")
            {
                if (app?.MainPage is FlyoutPage fp && app.MainPage.Navigation.ModalStack.Count == 0) fp.IsPresented = true;
                else ConsoleScreen.Print("no menu on this screen");
            }
            else if (line == "back") Back(app);
            else if (int.TryParse(parts[0], out var n) && n >= 1 && n <= _items.Count)
            {
                var item = _items[n - 1];
                if (!item.Enabled) ConsoleScreen.Print($"item {n} is disabled");
                else if (!item.Use(parts.Length > 1 ? parts[1] : null)) ConsoleScreen.Print(Help);
            }
            else ConsoleScreen.Print(Help);
        }

        // Android's back key: the top modal first, then an open drawer, then the pages.
        static void Back(Application app)
        {
            // When nothing handles the press, a note is printed and the app keeps running; on
            // Android the activity would finish.
            var main = app?.MainPage;
            if (main == null) return;
            var modals = main.Navigation.ModalStack;
            if (modals.Count > 0)
            {
                if (!modals[modals.Count - 1].SendBackButtonPressed()) _ = main.Navigation.PopModalAsync();
            }
            else if (main is FlyoutPage fp && fp.IsPresented)
            {
                if (!fp.Flyout.SendBackButtonPressed()) fp.IsPresented = false;
            }
            else if (!main.SendBackButtonPressed()) ConsoleScreen.Print("back: nothing to go back to");
        }

        static string Build()
        {
            var app = _app ?? Application.Current;
            var items = new List<Item>();
            var sb = new StringBuilder(Separator + "\n");
            if (app?.MainPage == null) { _items = items; return sb + "(nothing on screen)"; }
            var modals = app.MainPage.Navigation.ModalStack;
            var chain = new List<Page>();
            for (Page p = modals.Count > 0 ? modals[modals.Count - 1] : app.MainPage; p != null;)
            {
                chain.Add(p);
                p = p is FlyoutPage fp ? (fp.IsPresented ? fp.Flyout : fp.Detail) : p is NavigationPage np ? np.CurrentPage : null;
            }
            var page = chain[chain.Count - 1];
            LayOut(page);
            sb.Append(Clean(page.Title, true) ?? "(untitled)").Append('\n');
            var r = new Walker { Sb = sb, Items = items };
            foreach (var t in Enumerable.Reverse(chain).SelectMany(p => p.ToolbarItems).Distinct())
                r.Add("toolbar: " + (Clean(t.Text, true) ?? "(icon)"), t.IsEnabled, a => a == null && Do(((IMenuItemController)t).Activate));
            if (NavigationPage.GetTitleView(page) is View titleView) r.Walk(titleView, true);
            r.Walk(page, true);
            _items = items;
            return sb.ToString().TrimEnd();
        }

        // What the renderers do before drawing: the views get a platform and the page its size.
        static void LayOut(Page page)
        {
            void Enable() { foreach (var e in ((IElementController)page).Descendants().Prepend(page).ToList()) if (e is VisualElement v && !v.IsPlatformEnabled) v.IsPlatformEnabled = true; }
            Enable();
            page.Layout(new Rectangle(0, 0, ScreenWidth, ScreenHeight));
            Enable();
        }

        static bool Do(Action a) { a(); return true; }

        sealed class Walker
        {
            public StringBuilder Sb;
            public List<Item> Items;
            readonly HashSet<Element> _consumed = new HashSet<Element>();
            readonly HashSet<TapGestureRecognizer> _taps = new HashSet<TapGestureRecognizer>();
            readonly Dictionary<View, string> _cellText = new Dictionary<View, string>();

            public void Add(string text, bool enabled, Func<string, bool> use)
            {
                Items.Add(new Item { Use = use, Enabled = enabled });
                Sb.Append('[').Append(Items.Count).Append("] ").Append(text).Append(enabled ? "" : " (disabled)").Append('\n');
            }

            void Line(string text) { if (text != null) Sb.Append("  ").Append(text).Append('\n'); }

            public void Walk(Element el, bool enabled)
            {
                if (el is VisualElement ve) { if (!ve.IsVisible) return; enabled &= ve.IsEnabled; }
                var tap = (el as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                if (tap != null)
                {
                    if (_taps.Add(tap))
                    {
                        var v = (View)el;
                        var text = OwnText(v) ?? Labels(v, true) ?? (_cellText.TryGetValue(v, out var t) ? t : null) ?? ImageName(v) ?? Glyph(v, tap) ?? v.GetType().Name;
                        // The tap is raised once, whatever NumberOfTapsRequired says, while a real
                        // double-tap recognizer needs two taps.
                        Add("tap: " + text, enabled, a => a == null && Do(() => tap.SendTapped(v)));
                    }
                }
                else switch (el)
                {
                    case Label l:
                        if (!_consumed.Contains(l)) Line(Clean(LabelText(l), false));
                        break;
                    case Button b:
                        Add("button: " + (Clean(b.Text, true) ?? "(icon)"), enabled, a => a == null && Do(((IButtonController)b).SendClicked));
                        break;
                    case Entry e:
                        // A typed command sets the whole text at once and then raises Completed,
                        // as if the return key were pressed; on Android, Text changes with each
                        // keystroke and Completed comes only from the return key.
                        Add($"{(e.IsPassword ? "password" : "entry")} \"{Clean(e.Placeholder, true)}\": {(e.IsPassword ? new string('*', (e.Text ?? "").Length) : e.Text)}",
                            enabled && !e.IsReadOnly, a => a != null && Do(() => { e.Text = a; ((IEntryController)e).SendCompleted(); }));
                        break;
                    case Editor ed:
                        // Completed follows each typed command here; on Android an Editor raises
                        // it when it loses focus.
                        Add($"editor \"{Clean(ed.Placeholder, true)}\": {ed.Text}", enabled && !ed.IsReadOnly,
                            a => a != null && Do(() => { ed.Text = a; ((IEditorController)ed).SendCompleted(); }));
                        break;
                    case Switch s:
                        Add("switch: " + (s.IsToggled ? "on" : "off"), enabled, a => a == null && Do(() => s.IsToggled = !s.IsToggled));
                        break;
                    case Picker p:
                        // A number after the picker's index picks directly; on Android the picker
                        // opens a dialog to choose from.
                        Add($"picker \"{Clean(p.Title, true)}\": {(p.SelectedIndex >= 0 && p.SelectedIndex < p.Items.Count ? p.Items[p.SelectedIndex] : "")}", enabled,
                            a => int.TryParse(a, out var k) && k >= 1 && k <= p.Items.Count && Do(() => p.SelectedIndex = k - 1));
                        for (var i = 0; i < p.Items.Count; i++) Line($"    {i + 1}) {p.Items[i]}");
                        break;
                    case WebView w:
                        WalkWeb(w, enabled);
                        return;
                    case ItemsView iv:
                        WalkItems(iv, enabled);
                        return;
                    case ListView lv:
                        WalkList(lv, enabled);
                        return;
                }
                var children = ((IElementController)el).LogicalChildren.ToList();
                if (el is Grid g)
                {
                    // A grid reads as it shows: by row, then by column.
                    MatchCells(g, children.OfType<View>().ToList());
                    children = children.OrderBy(c => Grid.GetRow(c)).ThenBy(c => Grid.GetColumn(c)).ToList();
                }
                foreach (var c in children) Walk(c, enabled);
            }

            // A view with a tap and no text of its own (a BoxView over a tile) is named by the
            // labels in the same grid cells.
            void MatchCells(Grid g, List<View> children)
            {
                foreach (var v in children)
                {
                    if (!v.IsVisible || !v.GestureRecognizers.OfType<TapGestureRecognizer>().Any() || OwnText(v) != null || Labels(v, false) != null) continue;
                    var labels = children.OfType<Label>().Where(l => l != v && l.IsVisible && Clean(LabelText(l), true) != null && Overlap(v, l)).ToList();
                    if (labels.Count == 0) continue;
                    _cellText[v] = string.Join(" | ", labels.Select(l => Clean(LabelText(l), true)));
                    _consumed.UnionWith(labels);
                }
            }

            static bool Overlap(View a, View b) =>
                Grid.GetRow(a) < Grid.GetRow(b) + Grid.GetRowSpan(b) && Grid.GetRow(b) < Grid.GetRow(a) + Grid.GetRowSpan(a) &&
                Grid.GetColumn(a) < Grid.GetColumn(b) + Grid.GetColumnSpan(b) && Grid.GetColumn(b) < Grid.GetColumn(a) + Grid.GetColumnSpan(a);

            static string OwnText(View v) => v switch { Label l => Clean(LabelText(l), true), Button b => Clean(b.Text, true), _ => null };

            // An icon-font button: its own glyph, or that of a label beside it with the same tap.
            static string Glyph(View v, TapGestureRecognizer tap)
            {
                var l = v as Label ?? (v.Parent as Layout<View>)?.Children.OfType<Label>().FirstOrDefault(x => x.GestureRecognizers.Contains(tap));
                var s = l?.Text ?? l?.FormattedText?.ToString();
                return string.IsNullOrEmpty(s) ? null : "icon " + string.Join(" ", s.Select(c => ((int)c).ToString("x4")));
            }

            static string ImageName(View v) => (v as Image)?.Source is FileImageSource f ? f.File : null;

            /// <summary>The visible labels inside a view, one line; consumed ones are not printed again.</summary>
            string Labels(Element root, bool consume)
            {
                var found = new List<Label>();
                void Find(Element e)
                {
                    if (e is VisualElement ve && !ve.IsVisible) return;
                    if (e is Label l && Clean(LabelText(l), true) != null) found.Add(l);
                    foreach (var c in ((IElementController)e).LogicalChildren) Find(c);
                }
                foreach (var c in ((IElementController)root).LogicalChildren) Find(c);
                if (consume) _consumed.UnionWith(found);
                return found.Count == 0 ? null : string.Join(" | ", found.Select(l => Clean(LabelText(l), true)));
            }

            void WalkItems(ItemsView iv, bool enabled)
            {
                var old = Rows.GetValue(iv, _ => new Dictionary<object, View>());
                var rows = new Dictionary<object, View>();
                var selectable = iv as SelectableItemsView;
                var any = false;
                foreach (var item in iv.ItemsSource ?? Array.Empty<object>())
                {
                    any = true;
                    if (item == null) continue;
                    if (!old.TryGetValue(item, out var view) && !rows.TryGetValue(item, out view))
                    {
                        var template = iv.ItemTemplate is DataTemplateSelector sel ? sel.SelectTemplate(item, iv) : iv.ItemTemplate;
                        var content = template?.CreateContent();
                        view = content as View ?? (content as ViewCell)?.View;
                        if (view != null) { view.Parent = iv; view.BindingContext = item; }
                    }
                    rows[item] = view;
                    var text = (view == null ? Clean(item.ToString(), true) : Labels(view, true)) ?? "(item)";
                    if (selectable != null && selectable.SelectionMode != SelectionMode.None)
                    {
                        var selected = selectable.SelectionMode == SelectionMode.Single ? Equals(selectable.SelectedItem, item) : selectable.SelectedItems.Contains(item);
                        Add("item: " + text + (selected ? " (selected)" : ""), enabled, a => a == null && Do(() => Select(selectable, item)));
                    }
                    else Line("- " + text);
                    if (view != null) Walk(view, enabled);
                }
                Rows.AddOrUpdate(iv, rows);
                if (!any && iv.EmptyView is string s) Line(Clean(s, false));
                else if (!any && iv.EmptyView is View ev) Walk(ev, enabled);
            }

            static void Select(SelectableItemsView s, object item)
            {
                if (s.SelectionMode == SelectionMode.Single) s.SelectedItem = item;
                else if (!s.SelectedItems.Remove(item)) s.SelectedItems.Add(item);
            }

            void WalkList(ListView lv, bool enabled)
            {
                var cells = ((ITemplatedItemsView<Cell>)lv).TemplatedItems;
                for (var i = 0; i < cells.Count; i++)
                {
                    var cell = cells[i];
                    var index = i;
                    var view = (cell as ViewCell)?.View;
                    var text = cell is TextCell tc ? Clean(tc.Text + " " + tc.Detail, true) : view != null ? Labels(view, true) : null;
                    Add("item: " + (text ?? "(item)"), enabled && cell.IsEnabled, a => a == null && Do(() => lv.NotifyRowTapped(index, cell)));
                    if (view != null) Walk(view, enabled);
                }
            }

            void WalkWeb(WebView w, bool enabled)
            {
                var st = Webs.GetValue(w, _ => new WebState());
                var urlSource = w.Source as UrlWebViewSource;
                var htmlSource = w.Source as HtmlWebViewSource;
                if (!ReferenceEquals(st.Source, w.Source) || st.SourceUrl != urlSource?.Url || st.SourceHtml != htmlSource?.Html)
                {
                    st.Source = w.Source;
                    st.SourceUrl = urlSource?.Url;
                    st.SourceHtml = htmlSource?.Html;
                    st.Generation++;
                    st.Html = (w.Source as HtmlWebViewSource)?.Html; st.Url = urlSource?.Url ?? (w.Source as HtmlWebViewSource)?.BaseUrl;
                    st.Error = null; st.Loading = urlSource != null;
                    var generation = st.Generation;
                    if (urlSource != null) Device.BeginInvokeOnMainThread(() => { if (generation == st.Generation) Navigate(w, st, urlSource.Url, true); });
                }
                // The page is not drawn and no script runs: only the title and anchor links are
                // read out with regular expressions, unlike Android's WebView, which renders the
                // page.
                var title = st.Html == null ? null : Regex.Match(st.Html, "<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                Line("web: " + (title != null && title.Success ? Clean(WebUtility.HtmlDecode(title.Groups[1].Value), true) + " " : "") + (st.Url ?? (st.Html == null ? "(blank)" : ""))
                    + (st.Loading ? " (loading)" : st.Error != null ? " (failed: " + st.Error + ")" : ""));
                if (st.Html == null || st.Loading) return;
                // The app's own HTML is shown with its text; a loaded page with its title and links.
                if (st.Html == st.SourceHtml) Line(Clean(HtmlText(st.Html), false));
                foreach (Match m in Regex.Matches(st.Html, @"<a\b[^>]*?\bhref\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))[^>]*>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
                {
                    var href = WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
                    // Links resolve against the requested URL; the HTTP client follows redirects
                    // without changing it, whereas Android's WebView moves to the final address.
                    var url = Resolve(st.Url, href);
                    var text = Clean(WebUtility.HtmlDecode(Regex.Replace(m.Groups[4].Value, "<[^>]*>", " ")), true) ?? href;
                    Add("link: " + text + " -> " + url, enabled, a => a == null && Do(() => Navigate(w, st, url, false)));
                }
            }
        }

        /// <summary>The text a reader sees on an HTML page: no head, styles or scripts; line breaks kept.</summary>
        static string HtmlText(string html)
        {
            var body = Regex.Replace(html, @"<(head|style|script)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            body = Regex.Replace(body, @"<(br|/p|/li|/h\d|/div|/tr)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(Regex.Replace(body, "<[^>]*>", " "));
        }

        static string Resolve(string baseUrl, string href)
        {
            if (Regex.IsMatch(href, "^[a-zA-Z][a-zA-Z0-9+.-]*:")) return href;
            return Uri.TryCreate(baseUrl, UriKind.Absolute, out var b) && Uri.TryCreate(b, href, out var u) ? u.AbsoluteUri : href;
        }

        // The web view's client: Navigating may cancel, then the page loads and Navigated follows.
        static void Navigate(WebView w, WebState st, string url, bool fromSource)
        {
            var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url);
            ((IWebViewController)w).SendNavigating(args);
            if (args.Cancel)
            {
                if (fromSource) { st.Url = null; st.Loading = false; } // the view stays blank
                return;
            }
            var generation = ++st.Generation;
            st.Url = url; st.Html = null; st.Error = null; st.Loading = true;
            _ = Load(w, st, url, generation);
        }

        static async Task Load(WebView w, WebState st, string url, int generation)
        {
            var result = WebNavigationResult.Success;
            string html = null, error = null;
            try
            {
                // Only http and https are fetched; any other scheme fails with this message,
                // whereas Android's WebView can also load schemes such as file: and data:.
                if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    throw new NotSupportedException("net::ERR_UNKNOWN_URL_SCHEME");
                // A non-success status makes GetStringAsync throw, so the page reads as failed
                // where Android's WebView would show the server's error page.
                html = await Http.GetStringAsync(url);
            }
            catch (Exception e) { error = e.Message; result = WebNavigationResult.Failure; }
            if (generation != st.Generation) return;
            st.Html = html; st.Error = error; st.Loading = false;
            ((IWebViewController)w).SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url, result));
        }

        static string LabelText(Label l) => l.FormattedText != null ? l.FormattedText.ToString() : l.Text;

        /// <summary>Text as a reader sees it: icon-font glyphs dropped, blank runs collapsed.</summary>
        static string Clean(string s, bool oneLine)
        {
            if (s == null) return null;
            var kept = new string(s.Where(c => c < '\uE000' || c > '\uF8FF').ToArray());
            var lines = kept.Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim()).Where(l => l.Length > 0);
            var r = string.Join(oneLine ? " " : "\n  ", lines);
            return r.Length == 0 ? null : r;
        }
    }
}
