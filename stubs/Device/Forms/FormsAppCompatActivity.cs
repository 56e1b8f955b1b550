// Stand-in for Xamarin.Forms.Platform.Android's FormsAppCompatActivity and for the page
// lifecycle its renderers drive (Appearing/Disappearing on push, pop, modal and detail changes).
using System;
using System.Runtime.CompilerServices;
using DeviceHost;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::AndroidX.AppCompat.App.AppCompatActivity
    {
        protected void LoadApplication(Application application)
        {
            if (application == null) throw new ArgumentNullException(nameof(application));
            Application.Current = application;
            PageLifecycle.Attach(application);
            ConsoleRenderer.Attach(application);
            // What Android does once OnCreate has returned: OnStart starts the app, then the
            // window shows the main page.
            Device.BeginInvokeOnMainThread(() =>
            {
                application.SendStart();
                PageLifecycle.Appear(application.MainPage);
            });
        }
    }
}

namespace DeviceHost
{
    using Xamarin.Forms;

    /// <summary>Raises Appearing/Disappearing as the Android renderers do.</summary>
    public static class PageLifecycle
    {
        static readonly ConditionalWeakTable<Page, object> Hooked = new ConditionalWeakTable<Page, object>();

        public static void Attach(Application app)
        {
            // As Android's platform does: only the page under the modal itself disappears (a
            // navigation page passes it on to its current page, a flyout page does not).
            app.ModalPushing += (s, e) => Top(app)?.SendDisappearing();
            app.ModalPushed += (s, e) => { HookTree(e.Modal); e.Modal.SendAppearing(); };
            app.ModalPopped += (s, e) => { e.Modal.SendDisappearing(); Top(app)?.SendAppearing(); };
            app.DescendantAdded += (s, e) => Hook(e.Element as Page);
            app.PropertyChanging += (s, e) => { if (e.PropertyName == "MainPage") Disappear(app.MainPage); };
            app.PropertyChanged += (s, e) => { if (e.PropertyName == "MainPage") { HookTree(app.MainPage); Appear(app.MainPage); } };
            HookTree(app.MainPage);
        }

        static Page Top(Application app)
        {
            var modals = app.MainPage?.Navigation.ModalStack;
            return modals != null && modals.Count > 0 ? modals[modals.Count - 1] : app.MainPage;
        }

        /// <summary>A page's view joins the window: it and the pages shown in it appear (a flyout page shows its menu and its detail).</summary>
        public static void Appear(Page page)
        {
            if (page == null) return;
            page.SendAppearing();
            if (page is FlyoutPage fp) { Appear(fp.Flyout); Appear(fp.Detail); }
        }

        public static void Disappear(Page page)
        {
            if (page == null) return;
            if (page is FlyoutPage fp) { Disappear(fp.Detail); Disappear(fp.Flyout); }
            page.SendDisappearing();
        }

        static void HookTree(Page page)
        {
            if (page == null) return;
            Hook(page);
            foreach (var e in ((IElementController)page).Descendants()) Hook(e as Page);
        }

        static void Hook(Page page)
        {
            if (page == null || !(page is NavigationPage || page is FlyoutPage) || Hooked.TryGetValue(page, out _)) return;
            Hooked.Add(page, null);
            var shown = false;
            page.Appearing += (s, e) => shown = true;
            page.Disappearing += (s, e) => shown = false;
            if (page is NavigationPage nav)
            {
                // PushRequested comes after the page is on the stack, PopRequested before it leaves.
                nav.PushRequested += (s, a) =>
                {
                    if (!shown) return;
                    var stack = nav.Navigation.NavigationStack;
                    if (stack.Count > 1 && stack[stack.Count - 2] != a.Page) stack[stack.Count - 2].SendDisappearing();
                    a.Page.SendAppearing();
                };
                nav.PopRequested += (s, a) =>
                {
                    if (!shown) return;
                    a.Page.SendDisappearing();
                    var stack = nav.Navigation.NavigationStack;
                    if (stack.Count > 1) stack[stack.Count - 2].SendAppearing();
                };
            }
            else if (page is FlyoutPage fp)
            {
                fp.PropertyChanging += (s, a) =>
                {
                    if (!shown) return;
                    if (a.PropertyName == "Detail") Disappear(fp.Detail);
                    else if (a.PropertyName == "Flyout") Disappear(fp.Flyout);
                };
                fp.PropertyChanged += (s, a) =>
                {
                    if (a.PropertyName == "Detail") { HookTree(fp.Detail); if (shown) Appear(fp.Detail); }
                    else if (a.PropertyName == "Flyout") { HookTree(fp.Flyout); if (shown) Appear(fp.Flyout); }
                };
            }
        }
    }
}
