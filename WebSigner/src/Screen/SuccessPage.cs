/*
 * Shows the confirmation screen after a document is signed. A green rounded band holds an image
 * and a bold success message, and below it a prompt and a picture tell the user to go back. The
 * constructor only creates and styles the views, and it puts an empty Grid inside a StackLayout;
 * it places no view in the Grid. OnSizeAllocated fills the Grid whenever the page size changes,
 * using either a landscape or a portrait arrangement. Until the first size allocation, the Grid
 * shows nothing.
 */
using System.Collections.Generic;
using FFImageLoading.Forms;
using WebSigner.View;
using Xamarin.Forms;

namespace WebSigner.Screen
{
	public class SuccessPage : DefaultContentPage
    {
		readonly Label _messageSuccess;
		readonly Label _messageNavigateBack;
		readonly BoxView _borderToSuccessMessage;
		readonly Grid _mainLayout;
		readonly CachedImage _imgSuccess;
        readonly CachedImage _imgNavigateBack;
        readonly CachedImage _imgArrow;

		/// <summary>
		/// Last size laid out. Both start at 0, so the first non-zero allocation always differs
		/// from them and triggers a layout.
		/// </summary>
		double height;
		double width;

		public SuccessPage()
		{
			Logger.Info("Entered Success page");
			Title = WebSignerResources.LocalizationResources.ApplicationTitle;

			_messageSuccess = new Label
			{
				Text = WebSignerResources.LocalizationResources.MsgDocumentSigned,
				FontSize = sizeMediumLabel,
                FontAttributes = FontAttributes.Bold,
                TextColor = AppColors.WhiteColor,
				Margin = new Thickness(0, 10, 10, 10),
				HorizontalOptions = LayoutOptions.StartAndExpand,
				HorizontalTextAlignment = TextAlignment.Start,
				VerticalOptions = LayoutOptions.CenterAndExpand
			};
			_messageNavigateBack = new Label
			{
				Text = WebSignerResources.LocalizationResources.MsgNavigateBack,
				FontSize = sizeMediumLabel,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalTextAlignment = TextAlignment.Center
			};
			_messageNavigateBack.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);
			_imgSuccess = new CachedImage
			{
				Source = "success_arrow.png",
				Margin = new Thickness(0, 10, 0, 10)
			};
			_imgNavigateBack = new CachedImage
            {
                Source = AppUtils.IsModernDesignDevice() ? "success_back_v2.png" : "success_back_v1.png",
            };
            // Only the portrait layout places this image; in landscape it stays out of the grid.
            _imgArrow = new CachedImage
            {
                Source = "signed_screen_arrow.png",
                Scale = 0.5,
                VerticalOptions = LayoutOptions.End
            };
			int borderRadius = 10;
			// Band behind the success image and message. It is added to the grid before them, so
			// it is drawn beneath them.
			_borderToSuccessMessage = new BoxView
			{
				BackgroundColor = AppColors.GreenColor,
				CornerRadius = borderRadius
			};
			// Gets its rows, columns and children only in OnSizeAllocated; the constructor leaves
			// it empty.
			_mainLayout = new Grid
			{
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				RowSpacing = 10,
				BackgroundColor = Color.Transparent
			};

            var mainStackLayout = new StackLayout
            {
                Spacing = spacingSize,
                Padding = commonMargin
            };

            mainStackLayout.Children.Add(_mainLayout);
            Content = mainStackLayout;
		}

		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);

			// Repeated calls with an unchanged size do not tear down and rebuild the grid.
			if (width != this.width || height != this.height)
			{
				this.width = width;
				this.height = height;
				// Clearing definitions and removing every placed view first stops views being
				// added twice when the orientation changes. Removing a view that is not in the
				// grid does nothing.
				_mainLayout.ColumnDefinitions.Clear();
				_mainLayout.RowDefinitions.Clear();

				_mainLayout.Children.Remove(_messageSuccess);
				_mainLayout.Children.Remove(_messageNavigateBack);
				_mainLayout.Children.Remove(_borderToSuccessMessage);
                _mainLayout.Children.Remove(_imgSuccess);

                _mainLayout.Children.Remove(_imgNavigateBack);
                _mainLayout.Children.Remove(_imgArrow);

				// A square size (width equal to height) takes the portrait branch.
				if (width > height)
				{
					// Landscape uses three star columns 2:5:4, so the image column gets 2 of 11
					// shares of width. The two rows are 2:4, which gives the band one third of the
					// height.
					_mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
					_mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star) });
					_mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
					_mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
					_mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
					// The band spans all three columns of row 0. The image and message are added
					// after it in the same row, so they appear on top.
					_mainLayout.Children.Add(_borderToSuccessMessage, 0, 0);
					Grid.SetColumnSpan(_borderToSuccessMessage, 3);
					_mainLayout.Children.Add(_imgSuccess, 0, 0);
					_mainLayout.Children.Add(_messageSuccess, 1, 0);
					Grid.SetColumnSpan(_messageSuccess, 2);

					_mainLayout.Children.Add(_messageNavigateBack, 0, 1);
					Grid.SetColumnSpan(_messageNavigateBack, 2);

					// The picture sits in column 2 beside the prompt, which spans columns 0 and 1.
					_mainLayout.Children.Add(_imgNavigateBack, 2, 1);

					// Alignment, vertical options and margins are set again on every pass because
					// the portrait branch gives the same views different values.
					_messageNavigateBack.HorizontalTextAlignment = TextAlignment.Start;
					_messageNavigateBack.VerticalOptions = LayoutOptions.CenterAndExpand;
					_messageNavigateBack.Margin = new Thickness(20, 10, 0, 10);
					_imgNavigateBack.Margin = new Thickness(0, 10, 10, 10);
				}
				else
				{
					// Portrait uses four rows 2:1:3:6. Of 12 shares, the band gets 2, the arrow 1,
					// the prompt 3 and the picture 6. The two columns are 2:4.
					_mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
					_mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
					_mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
					_mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6, GridUnitType.Star) });
					_mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
					_mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
					_mainLayout.Children.Add(_borderToSuccessMessage, 0, 0);
					Grid.SetColumnSpan(_borderToSuccessMessage, 2);
					_mainLayout.Children.Add(_imgSuccess, 0, 0);
					_mainLayout.Children.Add(_messageSuccess, 1, 0);

					_mainLayout.Children.Add(_imgArrow, 0, 1);
					Grid.SetColumnSpan(_imgArrow, 2);

					_mainLayout.Children.Add(_messageNavigateBack, 0, 2);
					Grid.SetColumnSpan(_messageNavigateBack, 2);

					_mainLayout.Children.Add(_imgNavigateBack, 0, 3);
					Grid.SetColumnSpan(_imgNavigateBack, 2);

                    _messageNavigateBack.HorizontalTextAlignment = TextAlignment.Center;
					_messageNavigateBack.VerticalOptions = LayoutOptions.StartAndExpand;
                    _messageNavigateBack.Margin = new Thickness(10, 10, 10, 0);
					_imgNavigateBack.Margin = new Thickness(10, 0, 10, 10);
				}
			}
		}
	}
}
