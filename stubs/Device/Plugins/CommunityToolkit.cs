// Stand-in for Xamarin.CommunityToolkit 1.x: XCT.Init, the Expander (its content shows only while
// IsExpanded), and one real-named type in each namespace the app only imports.
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Helpers
{
    public static class XCT
    {
        public static void Init() { }
    }
}

namespace Xamarin.CommunityToolkit.UI.Views
{
    public class Expander : ContentView
    {
        public static readonly BindableProperty IsExpandedProperty = BindableProperty.Create(nameof(IsExpanded), typeof(bool), typeof(Expander), false,
            BindingMode.TwoWay, propertyChanged: (b, o, n) => ((Expander)b).ShowContent());

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == ContentProperty.PropertyName) ShowContent();
        }

        void ShowContent()
        {
            if (Content != null) Content.IsVisible = IsExpanded;
        }
    }
}

namespace Xamarin.CommunityToolkit.Extensions
{
    /// <summary>Named only: the app imports the namespace but calls nothing in it.</summary>
    public static class NavigationExtensions { }
}

namespace Xamarin.CommunityToolkit.Behaviors
{
    /// <summary>Named only: the app imports the namespace but calls nothing in it.</summary>
    public class EventToCommandBehavior : Behavior<VisualElement> { }
}
