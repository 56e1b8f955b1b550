/*
 * Shows the app's modal UI through Acr.UserDialogs and pushed Xamarin.Forms pages: masked PIN and
 * password prompts, a page-number prompt, biometric storing and reading of a password, pages for
 * picking a certificate or a PKCS#12 file, loading and progress overlays, alerts, confirms and
 * toasts. Prompts, alerts and confirms call HideLoading first so the loading overlay is taken down
 * before they open. ShowLoading and HideLoading share the static _showTime and _showed state,
 * which keeps the overlay up for at least MIN_SHOW_TIME milliseconds. The two list dialogs push a
 * ContentPage onto App.MasterDetailPage.Detail navigation and return a TaskCompletionSource task
 * at once. That task is completed later by the page's buttons or by its Disappearing event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using WebSigner.Exceptions;
using Essentials = Xamarin.Essentials;
using WebSigner.View;
using WebSignerResources;
using Xamarin.CommunityToolkit.Behaviors;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Resource = WebSigner.Droid.Resource;

namespace WebSigner.Screen
{
    /// <summary>
    /// Класс, отображающий различного рода диалоги
    /// </summary>
    public class Dialogs
    {
        /// <summary>
        /// Moment the loading overlay was last shown, in milliseconds (ticks divided by
        /// TicksPerMillisecond); HideLoading subtracts it from the current time to learn how long
        /// the overlay has been visible.
        /// </summary>
        private static long _showTime = 0;
        /// <summary>
        /// True from ShowLoading until the next HideLoading clears it; HideLoading applies the
        /// minimum-time delay only when this is set, and checks it again after the delay to see
        /// whether ShowLoading ran meanwhile.
        /// </summary>
        private static bool _showed = false;
        /// <summary>
        /// Minimum visible time of the loading overlay in milliseconds; for example, a hide
        /// requested 120 ms after showing waits a further 180 ms.
        /// </summary>
        private static readonly long MIN_SHOW_TIME = 300;

        /// <summary>
        /// Отобразать диалог с запросом PIN-кода для ZEP-TOKEN
        /// </summary>
        /// <param name="device">Наименование токена</param>
        public static async Task<string> PinDialogAsync(string device)
        {
            Logger.Info("Entered pin dialog");

            // Password input type masks the typed PIN, and the empty Text makes the field start
            // blank each time.
            PromptConfig promptConfig = new PromptConfig
            {
                InputType = InputType.Password,
                Title = LocalizationResources.ZepPinLabel,
                Message = LocalizationResources.ZepPinDialogDevice + ": " + device,
                Text = string.Empty,
                CancelText = LocalizationResources.BtnCancelDialog,
                OkText = LocalizationResources.BtnOK,
                AndroidStyleId = Resource.Style.MyAlertDialogStyle
            };

            // Takes down any loading overlay before prompting; HideLoading is async void, so when
            // the overlay is younger than MIN_SHOW_TIME the actual hide happens after this line
            // has returned.
            HideLoading();
            var status = await UserDialogs.Instance.PromptAsync(promptConfig);
            // Cancel and an empty OK both end in null, so the caller cannot tell them apart; only
            // OK with an empty field shows a warning first. For example, OK with "" gives an alert
            // then null, while Cancel after typing "1234" gives null silently.
            if (string.IsNullOrEmpty(status.Text) || !status.Ok)
            {
                if (status.Ok)
                {
                    await ShowAlert(LocalizationResources.ErrorDialogTitle, LocalizationResources.WarningEmptymZepPin);
                }
                return null;
            }
            else
            {
                // The PIN is returned exactly as typed, without trimming.
                return status.Text;
            }
        }

        /// <summary>
        /// Диалог с запросом пароля для P12
        /// </summary>
        /// <param name="file">Имя файла</param>
        public static async Task<string> PasswordDialogAsync(string file)
        {
            Logger.Info("Entered password dialog");

            // Same masked prompt as the PIN dialog, with the file name shown in the message.
            PromptConfig promptConfig = new PromptConfig
            {
                InputType = InputType.Password,
                Title = LocalizationResources.PasswordDialogLabel,
                Message = LocalizationResources.PasswordDialogFileName + ": " + file,
                Text = string.Empty,
                CancelText = LocalizationResources.BtnCancelDialog,
                OkText = LocalizationResources.BtnOK,
                AndroidStyleId = Resource.Style.MyAlertDialogStyle
            };

            HideLoading();
            var status = await UserDialogs.Instance.PromptAsync(promptConfig);
            // Same result rules as the PIN prompt: null on cancel or empty input, with a warning
            // only when OK was pressed on an empty field.
            if (string.IsNullOrEmpty(status.Text) || !status.Ok)
            {
                if (status.Ok)
                {
                    await ShowAlert(LocalizationResources.ErrorDialogTitle, LocalizationResources.WarningEmptyPassword);
                }
                return null;
            }
            else
            {
                return status.Text;
            }
        }

        /// <summary>
        /// Диалог запроса биометрии для получения пароля с учетом promt
        /// </summary>
        /// <exception cref="CanceledByUserException"></exception>
        public static async Task<string> BiometricsGetPasswordDialogAsync(string file)
        {
            Logger.Info("Entered biometrics dialog");
            // This token is passed to AppUtils and also cancelled below in the invalidated-key
            // branch; whichever side cancels it, the check after the try makes the method throw
            // instead of returning.
            var cts = new CancellationTokenSource();
            string result = null;
            try
            {
                // Result stays null when the call throws, so a declined settings prompt in the
                // catch below ends in a null return rather than an exception.
                result = await AppUtils.GetSecuredPasswordWithBiometrics(LocalizationResources.ApplicationTitle, LocalizationResources.BiometricsAccessToCertificate + " " + file, LocalizationResources.BtnCancel, cts);
            }
            catch(KeyInvalidatedException e)
            {
                // Reached when the stored biometric key can no longer be used: biometrics for P12
                // is switched off in the app settings before the user is told.
                Logger.Error(e.Message, e);
                AppData.GetInstance().Settings.P12UseBiometrics = false;
                var settingsPageP12 = SettingsPageP12.GetInstance(false);
                // When the P12 settings page is already on the navigation stack it is told to
                // reload so it shows the switched-off setting, and the user gets only an alert
                // instead of an offer to navigate there.
                if (App.MasterDetailPage.Detail.Navigation.NavigationStack.Contains(settingsPageP12))
                {
                    MessagingCenter.Send(settingsPageP12, "ReloadSettings");
                    await ShowAlert(LocalizationResources.BiometryDisabledTitle, LocalizationResources.BiometricsKeyInvalidated);
                    cts.Cancel();
                }
                else if (await ShowConfirm(LocalizationResources.BiometryDisabledTitle, LocalizationResources.BiometricsKeyInvalidated
                    , LocalizationResources.BtnOpenSettings, LocalizationResources.BtnCancelDialog, true, false))
                {
                    Logger.Info("Showing P12 settings page");
                    await App.MasterDetailPage.Detail.Navigation.PushAsync(SettingsPageP12.GetInstance(true));
                    cts.Cancel();
                }
            }
            // Any cancellation, from the user or from the branches above, is reported as
            // CanceledByUserException rather than as a null password.
            if (cts.IsCancellationRequested)
            {
               throw new CanceledByUserException(LocalizationResources.MsgUserCanceled);
            }
            return result;
        }

        /// <summary>
        /// Диалог запроса биометрии для сохранения пароля
        /// </summary>
        public static async Task<bool> BiometricsSetPasswordDialogAsync(string password)
        {
            Logger.Info("Entered biometrics dialog");
            var cts = new CancellationTokenSource();
            // True when AppUtils reports the password was stored behind biometrics.
            bool result = await AppUtils.SecurePasswordWithBiometrics(LocalizationResources.ApplicationTitle, LocalizationResources.BiometricsCheckAccess, LocalizationResources.BtnCancel, 
                password, cts);
            // A cancelled token forces false even when the store call itself returned true.
            if (cts.IsCancellationRequested)
            {
                return false;
            }
            return result;
        }

        /// <summary>
        /// Goto page dialog
        /// </summary>
        /// <param name="maxPages">number of pages in PDF file</param>
        /// <returns>selected page number or null</returns>
        public static async Task<int?> GotToPageDialogAsync(int maxPages, int currentPage)
        {
            Logger.Info("Entered go to page dialog");

            // Number input type shows a numeric keyboard; the title carries the page count and the
            // message the current page.
            PromptConfig promptConfig = new PromptConfig
            {
                InputType = InputType.Number,
                Title = string.Format(LocalizationResources.GoToPageDialogTitle, maxPages),
                Message = string.Format(LocalizationResources.GoToPageDialogMessage, currentPage),
                Text = string.Empty,
                CancelText = LocalizationResources.BtnCancelDialog,
                OkText = LocalizationResources.BtnOK,
                AndroidStyleId = Resource.Style.MyAlertDialogStyle
            };

            HideLoading();
            var status = await UserDialogs.Instance.PromptAsync(promptConfig);
            // Cancel or an empty field gives null; an empty field with OK also shows an alert
            // first.
            if (string.IsNullOrEmpty(status.Text) || !status.Ok)
            {
                if (status.Ok)
                {
                    await ShowAlert(LocalizationResources.ErrorDialogTitle, LocalizationResources.WarningEmptymZepPin);
                }
                return null;
            }
            // The parsed value is not checked against maxPages or for being positive, so the
            // caller must check the range: "50" with maxPages 10 returns 50, "-3" returns -3, and
            // "1a" returns null.
            if (int.TryParse(status.Text, out var i))
            {
                return i;
            }

            return null;
        }

        /// <summary>
        /// Диалог со списком валидных сертификатов
        /// </summary>
        public static Task<CertificateInfo> CertificateListDialogAsync(List<CertificateInfo> certificates)
        {
            Logger.Info("Entered certificate list dialog");
            // The task ends either with the chosen certificate or cancelled; nothing here
            // completes it with an exception.
            var tcs = new TaskCompletionSource<CertificateInfo>();
            // Set before popping the page, so the Disappearing event that the pop raises does not
            // cancel a task that is about to receive a certificate.
            var itemSelected = false;

            // ItemsSource is the caller's list itself, and the SelectionChanged handler below
            // writes the Selected flag on those same objects.
            var colView = new CollectionView()
            {
                SelectionMode = SelectionMode.Single,
                ItemsLayout = LinearItemsLayout.Vertical,
                ItemSizingStrategy = ItemSizingStrategy.MeasureAllItems,
                ItemTemplate = new View.CertificateDataTemplate(),
                ItemsSource = certificates,
                VerticalOptions = LayoutOptions.Fill,
                Margin = new Xamarin.Forms.Thickness(0, 10, 0, 0)
            };

            var btnOk = new View.FaButton(LocalizationResources.CertificateListDialogButton, null, FaButtonTextAlignment.CenterLeft) { Margin = new Thickness(AppStyles.CommonMargin) };
            btnOk.SetButtonStyle(AppStyles.ButtonPrimaryStyle, AppStyles.ButtonPrimaryDarkStyle);
            btnOk.SetLabelStyle(AppStyles.LabelPrimaryButtonStyle, AppStyles.LabelPrimaryButtonDarkStyle);
            btnOk.View.VerticalOptions = LayoutOptions.End;
            // The button is disabled first so that a second tap cannot pop the navigation stack
            // twice while the pop is running.
            btnOk.Clicked = async (sender, args) =>
            {
                btnOk.IsEnabled = false;
                // Casts without a null check; the button is enabled only while SelectedItem is
                // non-null.
                var cert = (CertificateInfo)colView.SelectedItem;
                Logger.Info($"Certificate selected = {cert.CertificateDescription}, is valid = {cert.IsValid}");
                // An invalid certificate keeps the page open: the user is shown an alert, and the
                // button is enabled again so they can pick another certificate.
                if (cert.IsValid)
                {
                    itemSelected = true;
                    // The page is popped before the result is set, so code awaiting the task
                    // resumes with the list already gone; the IsCompleted guard stops SetResult
                    // from throwing on a task that is already complete.
                    await App.MasterDetailPage.Detail.Navigation.PopAsync();
                    if (!tcs.Task.IsCompleted)
                    {
                        tcs.SetResult(cert);
                    }
                }
                else
                {
                    await ShowAlert(LocalizationResources.CertificateListInvalidMessage);
                    btnOk.IsEnabled = true;
                }
            };

            // Keeps the Selected flags matching the single selection: the previous item is cleared
            // and the new one is marked, and OK is enabled only while something is selected.
            colView.SelectionChanged += (object sender, Xamarin.Forms.SelectionChangedEventArgs args) =>
            {
                btnOk.IsEnabled = colView.SelectedItem != null;
                CertificateInfo prevItem = args.PreviousSelection.FirstOrDefault() as CertificateInfo;
                if (prevItem != null)
                {
                    prevItem.Selected = false;
                }
                CertificateInfo item = args.CurrentSelection.FirstOrDefault() as CertificateInfo;
                item.Selected = true;
            };

            var page = new ContentPage
            {
                Title = LocalizationResources.CertificateListDialogTitle,
                Content = new StackLayout 
                {
                    Children = { colView, btnOk.View }
                }
            };
            page.SetOnAppTheme(ContentPage.BackgroundColorProperty, AppStyles.ListViewBackgroundColor, AppStyles.ListViewBackgroundDarkColor);
            page.Disappearing += (s, e) =>
            {
                // Runs on every disappearance, including when another page is pushed on top such
                // as an alert page; a second call leaves the task as it is.
                if(!itemSelected)
                    tcs.TrySetCanceled();
            };

            page.On<iOS>().SetUseSafeArea(true);
            // The push is not awaited; the task is returned at once and completes later from the
            // OK handler or from Disappearing.
            App.MasterDetailPage.Detail.Navigation.PushAsync(page);
            HideLoading();
            // OK stays disabled until the first selection.
            btnOk.IsEnabled = false;
            return tcs.Task;
        }

        /// <summary>
        /// Диалог доступных для подписания Pkcs12-контейнеров
        /// </summary>
        public static Task<string> FileListDialogAsync()
        {
            Logger.Info("Entered file list dialog");
            // Leaving this page without choosing completes the task with null.
            TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();
            var fileSelected = false;

            // An observable collection, so that refresh, import and delete can change the list in
            // place and the view follows.
            var items = new ObservableCollection<FileInfo>(AppUtils.GetLocalPfxFiles());
            try
            {
                var btnOk = new FaButton(LocalizationResources.BtnOK, null, FaButtonTextAlignment.CenterLeft) { Margin = new Xamarin.Forms.Thickness(AppStyles.CommonMargin / 2, 0, 0, 0) };
                btnOk.SetButtonStyle(AppStyles.ButtonPrimaryStyle, AppStyles.ButtonPrimaryDarkStyle);
                btnOk.SetLabelStyle(AppStyles.LabelPrimaryButtonStyle, AppStyles.LabelPrimaryButtonDarkStyle);
                var btnDelete = new FaButton(LocalizationResources.BtnDelete, null, FaButtonTextAlignment.CenterLeft) { Margin = new Xamarin.Forms.Thickness(0, 0, AppStyles.CommonMargin / 2, 0) };
                btnDelete.SetButtonStyle(AppStyles.ButtonDangerStyle, AppStyles.ButtonDangerDarkStyle);
                btnDelete.SetLabelStyle(AppStyles.LabelDangerButtonStyle, AppStyles.LabelDangerButtonDarkStyle);

                // Two equal star columns, with Delete on the left and OK on the right, on a single
                // auto-height row.
                Grid grid = new Grid() 
                {
                    ColumnSpacing = 0,
                    ColumnDefinitions = {
                        new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) },
                    },
                    RowDefinitions = {
                        new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
                    }
                };
                grid.Children.Add(btnDelete.View, 0, 0);
                grid.Children.Add(btnOk.View, 1, 0);

                var colView = new CollectionView
                {
                    ItemsSource = items,
                    ItemTemplate = new View.FileInfoDataTemplate(),
                    SelectionMode = SelectionMode.Single,
                    ItemSizingStrategy = ItemSizingStrategy.MeasureAllItems,
                    Margin = new Xamarin.Forms.Thickness(0, 10, 0, 0)
                };

                // Pull-to-refresh reloads the file list from storage; the buttons are disabled
                // because clearing the items drops the current selection.
                var refreshView = new RefreshView()
                {
                    Content = colView
                };
                refreshView.Command = new Command(() =>
                {
                    btnOk.IsEnabled = false;
                    btnDelete.IsEnabled = false;
                    items.Clear();
                    AppUtils.GetLocalPfxFiles().ForEach(p => items.Add(p));
                    // Clearing IsRefreshing ends the spinner; the import handler sets it to true
                    // to run this same reload after a successful import.
                    refreshView.IsRefreshing = false;
                });

                var importButton = new FaButton(LocalizationResources.BtnImport, null, FaButtonTextAlignment.CenterLeft);
                importButton.SetButtonStyle(AppStyles.ButtonPrimaryStyle, AppStyles.ButtonPrimaryDarkStyle);
                importButton.SetLabelStyle(AppStyles.LabelPrimaryButtonStyle, AppStyles.LabelPrimaryButtonDarkStyle);

                // All three buttons are disabled before the pop to stop repeated taps, and
                // fileSelected is set first so that Disappearing does not complete the task with
                // null.
                btnOk.Clicked = async (sender, args) =>
                {
                    importButton.IsEnabled = false;
                    btnDelete.IsEnabled = false;
                    btnOk.IsEnabled = false;
                    var result = (FileInfo)colView.SelectedItem;
                    Logger.Info("File " + result.FileName + " was selected");
                    fileSelected = true;
                    await App.MasterDetailPage.Detail.Navigation.PopAsync();
                    tcs.TrySetResult(result.FilePath);
                };

                // A file is deleted only when an item is selected, its file still exists on disk,
                // and the user confirms; the confirm is shown in destructive style.
                btnDelete.Clicked = async (sender, args) =>
                {
                    var item = (FileInfo)colView.SelectedItem;
                    if (item != null && File.Exists(item.FilePath) && await ShowConfirm(LocalizationResources.DeleteTitle, String.Format(LocalizationResources.DeleteQuestion, item.FileName)
                        , LocalizationResources.BtnDeleteDialog, LocalizationResources.BtnCancelDialog, false, true))
                    {
                        Logger.Info("Deleting file " + item.FileName + " from internal storage");
                        File.Delete(item.FilePath);
                        // Tells the P12 settings page which path was deleted.
                        MessagingCenter.Send<SettingsPageP12, string>(SettingsPageP12.GetInstance(false), "FileDeleted", item.FilePath);
                        btnOk.IsEnabled = false;
                        btnDelete.IsEnabled = false;
                        // After the item is removed nothing is selected, so both buttons were
                        // disabled just before it.
                        items.Remove(item);
                    }
                };
                // The current selection can be empty; in that case both buttons become disabled
                // and no item is marked.
                colView.SelectionChanged += (object sender, Xamarin.Forms.SelectionChangedEventArgs args) => {
                    btnOk.IsEnabled = btnDelete.IsEnabled = colView.SelectedItem != null;
                    FileInfo prevItem = args.PreviousSelection.FirstOrDefault() as FileInfo;
                    if (prevItem != null)
                    {
                        prevItem.Selected = false;
                    }
                    FileInfo item = args.CurrentSelection.FirstOrDefault() as FileInfo;
                    if (item != null)
                    {
                        item.Selected = true;
                    }
                };

                var stack = new StackLayout { Orientation = StackOrientation.Vertical, VerticalOptions = LayoutOptions.End, Margin = new Xamarin.Forms.Thickness(AppStyles.CommonMargin), Spacing = AppStyles.CommonSpacing };
                stack.Children.Add(importButton.View);
                stack.Children.Add(grid);
                // Opens the picker; a true result starts the refresh through IsRefreshing. Every
                // error path shows its dialog through AppUtils.InvokeOnMainThread, and a
                // permissions error offers to open the system settings.
                importButton.Clicked = async (sender, args) =>
                {
                    try
                    {
                        Logger.Info("Importing file from picker");
                        if (await AppUtils.OpenFilePicker())
                        {
                            refreshView.IsRefreshing = true;
                        }
                    }
                    catch (NoFileFoundException)
                    {
                        await AppUtils.InvokeOnMainThread(() => ShowAlert(LocalizationResources.ErrorDialogTitle, LocalizationResources.ErrorNoFilePathFound));
                    }
                    catch (PermissionsException)
                    {
                        if (await AppUtils.InvokeOnMainThread(() => ShowConfirm(LocalizationResources.AccessToStorageTitle, LocalizationResources.ErrorAccessToStorage
                            , LocalizationResources.BtnOpenSettings, LocalizationResources.BtnCancelDialog, true, false)))
                        {
                            await AppUtils.OpenSystemSettings();
                        }
                    }
                    catch (Exception ex)
                    {
                        await AppUtils.InvokeOnMainThread(() => ShowAlert(LocalizationResources.ErrorDialogTitle, ex.Message));
                    }
                };

                ContentPage page = new ContentPage
                {
                    Title = LocalizationResources.SettingsPkcs12SelectFileTitle,
                    Content = new StackLayout
                    {
                        Children = { refreshView, stack }
                    }
                };
                page.SetOnAppTheme(ContentPage.BackgroundColorProperty, AppStyles.ListViewBackgroundColor, AppStyles.ListViewBackgroundDarkColor);
                page.Disappearing += (s, e) =>
                {
                    if (!fileSelected)
                        tcs.TrySetResult(null);
                };
                page.On<iOS>().SetUseSafeArea(true);
                App.MasterDetailPage.Detail.Navigation.PushAsync(page);
                btnOk.IsEnabled = false;
                btnDelete.IsEnabled = false;
            }
            catch (Exception ex)
            {
                // If building the page throws, the returned task faults with that exception
                // instead of waiting on a page that may never appear.
                tcs.SetException(ex);
            }
            return tcs.Task;
        }

        /// <summary>
        /// Loading dialog
        /// </summary>
        public static void ShowLoading(string text)
        {
            // Null or empty text shows nothing and leaves _showTime and _showed unchanged.
            if (String.IsNullOrEmpty(text))
            {
                return;
            }
            Logger.Info("Show loading: " + text);
            UserDialogs.Instance.ShowLoading(text);
            // Stores the show time in milliseconds for HideLoading's minimum-time check.
            _showTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            _showed = true;
        }

        /// <summary>
        /// Скрыть прелоадер
        /// </summary>
        public static async void HideLoading(string text = null)
        {
            // When no loading was recorded as shown, it skips the delay and hides at once.
            if (_showed)
            {
                Logger.Debug("Hide loading");
                // For example, shown at 1000 ms and hidden at 1120 ms gives an elapsed time of 120
                // and a delay of 180.
                var elapsedMs = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond) - _showTime;
                // Cleared before the delay, so that a ShowLoading during the wait sets it back to
                // true and the check after the delay sees it.
                _showed = false;
                if (elapsedMs < MIN_SHOW_TIME)
                {
                    Logger.Debug("Delaying Hide loading");
                    await Task.Delay((int) (MIN_SHOW_TIME - elapsedMs));
                    // A loading shown again during the delay stays up.
                    if (_showed)
                    {
                        return;
                    }
                }
            }
            // Because the method is async void, callers cannot await it and may go on before this
            // delayed hide runs.
            UserDialogs.Instance.HideLoading();
        }

        /// <summary>
        /// Returns a progress dialog with a black mask; a Cancel button, which cancels cts, is
        /// added only when cts is non-null.
        /// </summary>
        public static IProgressDialog ProgressDialog(string text, CancellationTokenSource cts)
        {
            string cancelText = null;
            Action cancelCallback = null;
            if (cts != null)
            {
                cancelCallback = cts.Cancel;
                cancelText = LocalizationResources.BtnCancelDialog;
            }
            return UserDialogs.Instance.Progress(text, cancelCallback, cancelText, true, MaskType.Black);
        }

        /// <summary>
        /// Showing alert dialog
        /// </summary>
        /// <param name="title">title text</param>
        /// <param name="text">message text</param>
        /// <param name="okText">OK button text, "OK" by default</param>
        public static async Task ShowAlert(string title, string text = null, string okText = null)
        {
            if (okText == null)
            {
                okText = LocalizationResources.BtnOK;
            }

            // Takes down the loading overlay before the alert is shown.
            HideLoading();
            // Every alert is logged at error level with its title and text.
            Logger.Error("ShowAlert: title = `" + title + "`, text = `" + text + "`");
            // Polls every 100 ms while the app is in the background, so the alert is shown only
            // once the app comes back.
            while (App.AppIsInBackground)
            {
                await Task.Delay(100);
            }

            var alertConf = new AlertConfig
            {
                OkText = okText,
                AndroidStyleId = Resource.Style.MyAlertDialogStyle
            };
            // On Android, an alert with a title and no text puts the title into the message field;
            // for example, ShowAlert("Saved") shows "Saved" as the message with an empty title.
            if (string.IsNullOrEmpty(text) && Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android)
            {
                alertConf.Message = title;
                alertConf.Title = text;
            } else
            {
                alertConf.Message = text;
                alertConf.Title = title;
            }

            // Awaiting the returned task waits until the alert is closed.
            await UserDialogs.Instance.AlertAsync(alertConf);
        }

        /// <summary>
        /// Showing confirm dialog
        /// </summary>
        /// <param name="title">title text</param>
        /// <param name="text">message text</param>
        /// <param name="okText">confirm button text, "OK" by default</param>
        /// <param name="cancelText">cancel button text, "Cancel" by default</param>
        public static Task<bool> ShowConfirm(string title, string text, string okText = null, string cancelText = null, bool defaultIsOk = false, bool destructive = false)
        {
            if (okText == null)
            {
                okText = LocalizationResources.BtnOK;
            }
            if (cancelText == null)
            {
                cancelText = LocalizationResources.BtnCancelDialog;
            }
            HideLoading();
            // Unlike ShowAlert, a confirm never waits for the app to return: in the background it
            // returns false at once, the same as a cancel.
            if (App.AppIsInBackground)
            {
                return Task.FromResult(false);
            }
            var config = new ConfirmConfig()
            {
                OkText = okText,
                CancelText = cancelText,
                AndroidStyleId = Resource.Style.MyAlertDialogStyle
            };
            // Same Android swap as in ShowAlert, so a title-only confirm shows the title as its
            // message.
            if (string.IsNullOrEmpty(text) && Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android)
            {
                config.Message = title; 
                config.Title = text;
            }
            else
            {
                config.Message = text;
                config.Title = title;
            }


            // Returns the library's task directly; it resolves to true when the OK button is
            // pressed.
            return UserDialogs.Instance.ConfirmAsync(config);
        }

        public static void ShowToast(string message)
        {
            // Null or empty messages show no toast.
            if(string.IsNullOrEmpty(message))
            {
                return;
            }

            var action = new ToastAction
            {
                Text = LocalizationResources.BtnOK
            };

            // The toast is shown at the bottom for five seconds, with an OK action button.
            var toastConfig = new ToastConfig(message)
            {
                Duration = TimeSpan.FromSeconds(5),
                Position = ToastPosition.Bottom,
                Action = action
            };
            UserDialogs.Instance.Toast(toastConfig);
        }
    }
}
