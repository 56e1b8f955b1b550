/*
 * Shows a page of text fields, one per coordinate of a grid card challenge, and turns the user's
 * entries into coordinate/value pairs. GetValuesFromUser builds the page around a
 * TaskCompletionSource, pushes it, and awaits that task. The validate button completes the task
 * with true once every field has exactly the required length. Leaving the page any other way
 * completes it with false, which GetValuesFromUser turns into CanceledByUserException. Focus moves
 * between fields, and Validate finds its fields, by their position among the grid's children.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;

using WebSigner.Exceptions;
using WebSigner.IAM;
using WebSigner.View;
using WebSignerResources;

using Xamarin.Forms;

namespace WebSigner.Screen {

  public class GridCardPage : DefaultContentPage {

    /// <summary>
    /// Static, so every instance shares it; each constructor overwrites it with its own challenge's
    /// length before any validation runs.
    /// </summary>
    static int _entryLength = 1;
    Grid _page = new Grid();
    private List<Entry> _entries;

    private TaskCompletionSource<bool> _completion;


    /// <summary>
    /// Builds the layout, then wires up the button and the Disappearing handler, which both
    /// complete the shared completion source.
    /// </summary>
    private GridCardPage(TaskCompletionSource<bool> completion, GridCardChallenge gcch) {
        {
            _completion = completion;

            Title = LocalizationResources.GridCardPageTitle;
            double entryHeight = Xamarin.Forms.Device.GetNamedSize(NamedSize.Large, typeof(Entry));
            // Row 0 holds the label/field pairs at three times the large Entry font size, row 1
            // sizes itself to the button, and row 2 takes the remaining space.
            var firstRow = new GridLength(entryHeight * 3);
            var secondRow = new GridLength(1, GridUnitType.Auto);

            _page.RowDefinitions.Add(new RowDefinition { Height = firstRow });
            _page.RowDefinitions.Add(new RowDefinition { Height = secondRow });
            _page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Six columns in a 1:2 ratio give three label/field pairs: coordinate i uses column 2i
            // for its label and 2i+1 for its field.
            _page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            _page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            _page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            _page.ColumnSpacing = 0;

            // int.Parse throws FormatException when the challenge length is not a whole number.
            _entryLength = int.Parse(gcch.Length);

            _entries = new List<Entry>();

            List<Label> coordLabels = new List<Label>();

            // set values for entries
            for (int i = 0; i < gcch.Coordinates.Count; i++) {
                Entry entry = new Entry
                {
                    Margin = new Thickness(10, 0, 10, 0),
                    VerticalOptions = LayoutOptions.Center,
                    Placeholder = gcch.Coordinates[i].ToUpper()
                };
                // On iOS the field styles that draw their own background are used; other platforms
                // get the plain ones.
                if(Xamarin.Forms.Device.RuntimePlatform == Device.iOS) {
                    entry.SetOnAppTheme<Style>(VisualElement.StyleProperty, AppStyles.EditBoxStyleWithBackground, AppStyles.EditBoxDarkStyleWithBackground);
                }
                else {
                    entry.SetOnAppTheme<Style>(VisualElement.StyleProperty, AppStyles.EditBoxStyle, AppStyles.EditBoxDarkStyle);
                }
                // Starting from an empty string rather than null lets Validate and OnTextChanged
                // read Text.Length without a null check.
                entry.Text = string.Empty;
                entry.TextChanged += OnTextChanged;
                _entries.Add(entry);
            }

            // set values for labels
            for (int i = 0; i < gcch.Coordinates.Count; i++) {
                Label coordLabel = new Label
                {
                    Text = gcch.Coordinates[i].ToUpper() + ":",
                    FontAttributes = FontAttributes.Bold,
                    FontSize = sizeMediumLabel,
                    Margin = new Thickness(5, 0, 0, 0),
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.End
                };

                coordLabel.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);

                coordLabels.Add(coordLabel);
            }

            FaButton btn = new FaButton(LocalizationResources.BtnValidateGrid, null, FaButtonTextAlignment.CenterLeft, null)
            {
                Margin = new Thickness(10, 0, 10, 0)
            };
            btn.SetButtonStyle(AppStyles.ButtonPrimaryStyle, AppStyles.ButtonPrimaryDarkStyle);
            btn.SetLabelStyle(AppStyles.LabelPrimaryButtonStyle, AppStyles.LabelPrimaryButtonDarkStyle);
            // The button is disabled at once so a second tap can't run validation or complete the
            // task again while the dialog or navigation is awaited.
            btn.Clicked = async (object sender, EventArgs args) => {
                btn.IsEnabled = false;
                Logger.Debug($"Values:\n");
                // A new list on each tap, so a failed attempt leaves no stale values behind for
                // the next one.
                gcch.Entries = new List<string>();
                for (int i = 0; i < gcch.Coordinates.Count; i++) {
                    // The codes are secret, so only their length is logged.
                    Logger.Debug($"{_entries[i].Text?.Length}\n");
                    gcch.Entries.Add(_entries[i].Text);
                }

                if (Validate(_entries) == -1) {
                    _completion.SetResult(true);
                    // Cleared before PopAsync because popping raises Disappearing, and a second
                    // SetResult on the same source would throw InvalidOperationException.
                    resultNotSet = false;  
                    await App.MasterDetailPage.Detail.Navigation.PopAsync();
                }
                else {
                    await Dialogs.ShowAlert(LocalizationResources.ErrorGidCardEnter);
                    btn.IsEnabled = true;
                }
            };

            // Each label is added before its field, so field i sits at child index 2i+1 and the
            // button follows at 2n; Validate and OnTextChanged depend on this order.
            for (int i = 0; i < gcch.Coordinates.Count; i++) {
                _page.Children.Add(coordLabels[i], 0 + i*2, 0);
                _page.Children.Add(_entries[i], 1 + i*2, 0);
            }

            _page.Children.Add(btn.View, 0, 1);
            Grid.SetColumnSpan(btn.View, 6);
            // Back navigation or any other disappearance before a successful validation ends the
            // wait with false.
            this.Disappearing += (object sender, EventArgs args) => {
                if(resultNotSet) {
                    _completion.SetResult(false);
                }
            };
        }
        Content = _page;
        // Indexing _entries[0] requires at least one coordinate; an empty challenge throws here.
        AppUtils.FocusTask(_entries[0]);
    }

    /// <summary>
    /// The push is not awaited; the returned task completes only when the user validates or the
    /// page disappears.
    /// </summary>
    public static Task<bool> ShowGridWindowAndWait(GridCardPage gcp) {
      App.MasterDetailPage.Detail.Navigation.PushAsync(gcp);
      Dialogs.HideLoading();
      return gcp._completion.Task;
    }


    /// <summary>
    /// On success the values are paired with the coordinates in challenge order, taken from the
    /// field texts rather than from challenge.Entries.
    /// </summary>
    public static async Task<List<GridValue>> GetValuesFromUser(GridCardChallenge challenge) {
      List<GridValue> result = new List<GridValue>();
      var tcs = new TaskCompletionSource<bool>();
      GridCardPage gcp = new GridCardPage(tcs, challenge); 
      if (await ShowGridWindowAndWait(gcp)) {
        for (int i = 0; i < challenge.Coordinates.Count; i++) {
          GridValue gridValue = new GridValue();
          gridValue.Coordinate = challenge.Coordinates[i];
          gridValue.Value = gcp._entries[i].Text.ToString();
          result.Add(gridValue);
        }
      }
      // user closed grid card without entering data
      else {
        throw new CanceledByUserException(LocalizationResources.MsgUserCanceled);
      }
      return result;
    }


    /// <summary>
    /// Returns -1 when every field holds exactly _entryLength characters, otherwise the index of
    /// the first field that does not. That field is marked red and focused, and fields checked
    /// before it are reset to transparent. With length 2 and texts "AB", "C": field 0 passes, field
    /// 1 fails, and 1 is returned.
    /// </summary>
    private int Validate(List<Entry> entries) {
      for (int i = 0; i < entries.Count; i++) {
        Xamarin.Forms.View view = _page.Children[i * 2 + 1];
        if (entries[i].Text.Length != _entryLength) {
          view.BackgroundColor = AppColors.RedColor;
          entries[i].Focus();
          return i;
        }
        else {
          view.BackgroundColor = Color.Transparent;
        }
      }
      return -1;
    }


    /// <summary>
    /// When a field reaches the required length, its text is upper-cased and focus jumps two
    /// children ahead to the next field. With three coordinates the children run label, field,
    /// label, field, label, field, button (count 7). Fields at 1 and 3 move on to 3 and 5; the
    /// field at 5 fails 5 &lt; 5 and keeps focus.
    /// </summary>
    void OnTextChanged(object sender, EventArgs e) {
      Entry entry = sender as Entry;

      if (entry.Text.Length == _entryLength) {
        entry.Text = entry.Text.ToUpper();
        int index = _page.Children.IndexOf(entry);
        if (index < _page.Children.Count - 2) {
          _page.Children[index + 2].Focus();
        }
      }
    }
      /// <summary>
      /// Only a successful validation clears this, which stops the Disappearing handler from
      /// completing the task.
      /// </summary>
      bool resultNotSet = true;
  }
}
