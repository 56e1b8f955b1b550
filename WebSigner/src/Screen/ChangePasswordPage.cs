/*
 * Builds a page that re-encrypts a PKCS#12 key store file under a new password. The constructor
 * lays out three password inputs and a submit button in a scrolling stack, and the button's click
 * handler does all the work. The handler validates the inputs and checks the failed-attempt
 * lockout. It then copies the store to a ".tmp" file, loads the copy with the old password and
 * writes it back to the original path with the new one. On success it drops the stored secure
 * password, optionally re-enrolls biometrics and pops the page; on failure the finally block
 * restores the original from the copy.
 */
using Org.BouncyCastle.Pkcs;
using System;
using System.IO;
using WebSigner.Exceptions;
using WebSigner.Settings;
using WebSigner.View;
using WebSignerResources;
using Xamarin.Forms;

namespace WebSigner.Screen
{
    public class ChangePasswordPage : DefaultContentPage
    {
        /// <summary>
        /// Checked against the new password only, and also passed into the short-password message
        /// so the text shows the limit.
        /// </summary>
        private const int minPasswordLength = 6;

        /// <summary>
        /// The handler reads, truncates, rewrites and, on failure, restores the store at this path;
        /// the temporary copy's path is derived from it.
        /// </summary>
        private readonly string _filePath;

        public ChangePasswordPage(string p12FilePath)
        {
            _filePath = p12FilePath;

            Title = LocalizationResources.ChangePasswordTitle;

            // Both margins are bottom-only: spacing separates each block from the next label,
            // while labelSpacing keeps a label close to the input below it.
            var spacing = new Thickness(0, 0, 0, spacingSize);
            var labelSpacing = new Thickness(0, 0, 0, AppStyles.CommonSpacing);

            var info = new Label
            {
                Text = LocalizationResources.ChangePasswordIntroText,
                FontSize = commonTextSize,
                Margin = spacing
            };
            info.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);

            var labelCurrentPassword = new Label
            {
                Text = LocalizationResources.ChangePasswordCurrent,
                FontSize = sizeMediumLabel,
                Margin = labelSpacing
            };
            labelCurrentPassword.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);

            var currentPassword = new PasswordInput
            {
                Keyboard = Keyboard.Text,
                Placeholder = LocalizationResources.ChangePasswordCurrentPlaceholder,
            };
            // On iOS the inputs get the style variants with a background; the same platform choice
            // repeats for each of the three inputs.
            if (Device.RuntimePlatform == Device.iOS)
            {
                currentPassword.PasswordEntry.SetOnAppTheme(Xamarin.Forms.VisualElement.StyleProperty, AppStyles.EditBoxStyleWithBackground, AppStyles.EditBoxDarkStyleWithBackground);
            }
            else
            {
                currentPassword.PasswordEntry.SetOnAppTheme(Xamarin.Forms.VisualElement.StyleProperty, AppStyles.EditBoxStyle, AppStyles.EditBoxDarkStyle);
            }
            currentPassword.View.Margin = spacing;

            var labelNewPassword = new Label
            {
                Text = LocalizationResources.ChangePasswordNew,
                FontSize = sizeMediumLabel,
                Margin = labelSpacing
            };
            labelNewPassword.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);

            var newPassword = new PasswordInput
            {
                Keyboard = Keyboard.Text,
                Placeholder = LocalizationResources.ChangePasswordNewPlaceholder,
            };
            if (Device.RuntimePlatform == Device.iOS)
            {
                newPassword.PasswordEntry.SetOnAppTheme(Xamarin.Forms.VisualElement.StyleProperty, AppStyles.EditBoxStyleWithBackground, AppStyles.EditBoxDarkStyleWithBackground);
            }
            else
            {
                newPassword.PasswordEntry.SetOnAppTheme(Xamarin.Forms.VisualElement.StyleProperty, AppStyles.EditBoxStyle, AppStyles.EditBoxDarkStyle);
            }
            newPassword.View.Margin = spacing;

            var labelConfirmPassword = new Label
            {
                Text = LocalizationResources.ChangePasswordConfirm,
                FontSize = sizeMediumLabel,
                Margin = labelSpacing
            };
            labelConfirmPassword.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);

            var confirmPassword = new PasswordInput
            {
                Keyboard = Keyboard.Text,
                Placeholder = LocalizationResources.ChangePasswordConfirmPlaceholder,
            };
            if (Device.RuntimePlatform == Device.iOS)
            {
                confirmPassword.PasswordEntry.SetOnAppTheme(Xamarin.Forms.VisualElement.StyleProperty, AppStyles.EditBoxStyleWithBackground, AppStyles.EditBoxDarkStyleWithBackground);
            }
            else
            {
                confirmPassword.PasswordEntry.SetOnAppTheme(Xamarin.Forms.VisualElement.StyleProperty, AppStyles.EditBoxStyle, AppStyles.EditBoxDarkStyle);
            }
            confirmPassword.View.Margin = spacing;

            var buttonChangePassword = new FaButton(LocalizationResources.BtnSubmit, null, FaButtonTextAlignment.CenterLeft)
            {
                Clicked = async (s, e) =>
                {
                    Logger.Info("Changing password operation entered");
                    // Checks run in a fixed order: current password present, new password present,
                    // length, then match with the confirmation. Each failure alerts and returns
                    // before any file is touched; for example, a five-character new password such
                    // as "abc12" fails because 5 < 6.
                    var password = newPassword.Text;
                    var old = currentPassword.Text;
                    if (string.IsNullOrEmpty(old))
                    {
                        await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, LocalizationResources.ChangePasswordErrorPassNotEntered);
                        return;
                    }
                    if (string.IsNullOrEmpty(password))
                    {
                        await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, LocalizationResources.ChangePasswordErrorNewPassNotEntered);
                        return;
                    }
                    if (password.Length < minPasswordLength)
                    {
                        await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, string.Format(LocalizationResources.ChangePasswordErrorShortPassword, minPasswordLength));
                        return;
                    }
                    // The comparison is ordinal and case-sensitive, and a null confirmation text
                    // compares unequal, so it is reported as a mismatch.
                    if (!password.Equals(confirmPassword.Text))
                    {
                        await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, LocalizationResources.ChangePasswordErrorPassNotMatch);
                        return;
                    }

                    Logger.Info("Changing password");
                    var appData = AppData.GetInstance();
                    // For a store at "cert.p12" the backup is "cert.p12.tmp".
                    var tmpFilePath = _filePath + ".tmp";
                    // The finally block reads this flag to decide whether to copy the backup back
                    // over the original.
                    var passwordChanged = false;
                    try
                    {
                        Dialogs.ShowLoading(LocalizationResources.LoadingChangingPassword);
                        var store = new Pkcs12StoreBuilder().Build();
                        Logger.Info("Opening store = " + _filePath);

                        // Called before the copy, so if it throws, this call has made no backup
                        // and the finally block only hides the loading dialog.
                        AppUtils.CheckPasswordLockout(appData.Settings.P12FailedAttempts, appData.Settings.P12LastFailedAttemptInTicks);
                        // Overwrite is enabled so a leftover backup at the same path is replaced
                        // rather than causing an error.
                        File.Copy(_filePath, tmpFilePath, true);
                        // Opening the write stream with FileMode.Create truncates the original
                        // file before the old password is even checked. The backup read here is
                        // therefore the only intact copy until Save finishes.
                        using (var readStream = new FileStream(tmpFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (var writeStream = new FileStream(_filePath, FileMode.Create, FileAccess.Write, FileShare.Write))
                        {
                            // Load fails on a wrong password, so the failed-attempt counters are
                            // reset only after the old password has been accepted.
                            store.Load(readStream, old.ToCharArray());
                            appData.Settings.P12FailedAttempts = 0;
                            appData.Settings.P12LastFailedAttemptInTicks = 0;
                            // A fresh SecureRandom is supplied for the new encryption of the
                            // store.
                            store.Save(writeStream, password.ToCharArray(), new Org.BouncyCastle.Security.SecureRandom());
                            // The flag is set inside the using block; disposing the streams
                            // afterwards closes the rewritten file before it is hashed below.
                            passwordChanged = true;
                        }

                        // The success alert is shown before the biometric steps, so those happen
                        // after the user has seen that the change worked.
                        await Dialogs.ShowAlert(LocalizationResources.ChangePasswordSuccess);

                        // The secure password stored under the old file hash is removed because
                        // the file content, and so its hash, has changed.
                        AppUtils.DeleteSecurePassword(appData.Settings.P12Hash);
                        if (appData.Settings.P12UseBiometrics)
                        {
                            // The hash is recomputed from the rewritten file so that the new
                            // password is stored under a key matching the current content.
                            appData.Settings.P12Hash = AppUtils.ComputeHashOfFile(_filePath);
                            // If the dialog returns false, biometrics are switched off instead of
                            // leaving an entry tied to the old password.
                            if (!await Dialogs.BiometricsSetPasswordDialogAsync(password))
                            {
                                appData.Settings.P12UseBiometrics = false;
                            }

                            // Tells the settings page to reload so it shows the possibly changed
                            // biometrics setting.
                            MessagingCenter.Send(SettingsPageP12.GetInstance(false), "ReloadSettings");
                        }

                        await App.MasterDetailPage.Detail.Navigation.PopAsync();
                    }
                    catch (WebSignerException we)
                    {
                        await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, we.Message);
                    }
                    catch (PasswordBlockedException pbe)
                    {
                        await Dialogs.ShowAlert(pbe.Message);
                    }
                    catch (Exception ex)
                    {
                        // A wrong old password is detected by matching "wrong password" within the
                        // exception message. It raises the failed-attempt count, records the time
                        // in UTC ticks and shows a lockout message built from the new count. Any
                        // other exception shows its raw message.
                        var message = ex.Message;
                        if (ex.Message.Contains("wrong password"))
                        {
                            appData.Settings.P12FailedAttempts++;
                            appData.Settings.P12LastFailedAttemptInTicks = DateTime.UtcNow.Ticks;
                            message = AppUtils.PasswordLockoutMessage(appData.Settings.P12FailedAttempts);
                            await Dialogs.ShowAlert(message);
                        }
                        else
                        {
                            await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, message);
                        }
                    }
                    finally
                    {
                        // The catch blocks run before this, so the original is restored only after
                        // the error alert has closed. If the change did not finish, the backup is
                        // copied over the truncated original; in every case the backup is then
                        // deleted.
                        if (File.Exists(tmpFilePath))
                        {
                            if (!passwordChanged)
                            {
                                File.Copy(tmpFilePath, _filePath, true);
                            }
                            File.Delete(tmpFilePath);
                        }
                        // Runs on every path, including validation of the lockout and failures, so
                        // the loading dialog never stays on screen.
                        Dialogs.HideLoading();
                    }
                }
            };
            buttonChangePassword.SetButtonStyle(AppStyles.ButtonPrimaryStyle, AppStyles.ButtonPrimaryDarkStyle);
            buttonChangePassword.SetLabelStyle(AppStyles.LabelPrimaryButtonStyle, AppStyles.LabelPrimaryButtonDarkStyle);

            var scroll = new ScrollView();
            // Zero spacing leaves all vertical gaps to the margins set above, and children are
            // added in on-screen order.
            var content = new StackLayout
            {
                Padding = commonMargin,
                Spacing = 0
            };
            content.Children.Add(info);
            content.Children.Add(labelCurrentPassword);
            content.Children.Add(currentPassword.View);
            content.Children.Add(labelNewPassword);
            content.Children.Add(newPassword.View);
            content.Children.Add(labelConfirmPassword);
            content.Children.Add(confirmPassword.View);
            content.Children.Add(buttonChangePassword.View);
            scroll.Content = content;
            Content = scroll;
        }
    }
}
