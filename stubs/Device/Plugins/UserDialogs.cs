// Stand-in for Acr.UserDialogs 7.x: the dialogs show on the console screen and read their answer
// from it. A prompt reads a line (a password is never printed back); the line "!cancel", or end
// of input, taps Cancel. An alert waits for any line. A confirm reads y/yes (OK) or anything else
// (Cancel). A progress dialog that has a cancel action is cancelled by the screen command
// "cancel" typed while it shows (a command, not a question, so it never takes another dialog's
// answer). Loading and toasts print one line. Only the members the app calls.
using System;
using System.Threading;
using System.Threading.Tasks;
using DeviceHost;

namespace Acr.UserDialogs
{
    public enum InputType { Default, Number, Password }
    public enum MaskType { None, Clear, Black, Gradient }
    public enum ToastPosition { Bottom, Top }

    public class AlertConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; } = "OK";
        public int? AndroidStyleId { get; set; }
    }

    public class ConfirmConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; } = "OK";
        public string CancelText { get; set; } = "Cancel";
        public int? AndroidStyleId { get; set; }
    }

    public class PromptConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        /// <summary>The text the field starts with; an empty answer keeps it.</summary>
        public string Text { get; set; }
        public string OkText { get; set; } = "OK";
        public string CancelText { get; set; } = "Cancel";
        public InputType InputType { get; set; }
        public int? AndroidStyleId { get; set; }
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string text) { Ok = ok; Text = text; }
        public bool Ok { get; }
        public string Text { get; }
    }

    public class ToastAction
    {
        public string Text { get; set; }
    }

    public class ToastConfig
    {
        public ToastConfig(string message) { Message = message; }
        public string Message { get; set; }
        public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(2.5);
        public ToastPosition Position { get; set; }
        public ToastAction Action { get; set; }
    }

    public interface IProgressDialog : IDisposable
    {
        int PercentComplete { get; set; }
        bool IsShowing { get; }
        void Show();
        void Hide();
    }

    public interface IUserDialogs
    {
        Task AlertAsync(AlertConfig config, CancellationToken? cancelToken = null);
        Task<bool> ConfirmAsync(ConfirmConfig config, CancellationToken? cancelToken = null);
        Task<PromptResult> PromptAsync(PromptConfig config, CancellationToken? cancelToken = null);
        void ShowLoading(string title = null, MaskType? maskType = null);
        void HideLoading();
        IProgressDialog Progress(string title = null, Action onCancel = null, string cancelText = null, bool show = true, MaskType? maskType = null);
        IDisposable Toast(ToastConfig cfg);
    }

    public static class UserDialogs
    {
        public static IUserDialogs Instance { get; set; } = new ConsoleUserDialogs();
    }

    /// <summary>The console dialogs. The cancel tokens are not watched: a question, once asked, waits for its line.</summary>
    public class ConsoleUserDialogs : IUserDialogs
    {
        public const string CancelAnswer = "!cancel";

        /// <summary>Title of the loading indicator while one shows, else null.</summary>
        public string LoadingTitle { get; private set; }
        public bool IsLoading => LoadingTitle != null;

        static void Header(string title, string message)
        {
            if (!string.IsNullOrEmpty(title)) ConsoleScreen.Print("== " + title + " ==");
            if (!string.IsNullOrEmpty(message)) ConsoleScreen.Print(message);
        }

        public async Task AlertAsync(AlertConfig config, CancellationToken? cancelToken = null)
        {
            Header(config.Title, config.Message);
            await ConsoleScreen.AskAsync((config.OkText ?? "OK") + " (press Enter)");
        }

        public async Task<bool> ConfirmAsync(ConfirmConfig config, CancellationToken? cancelToken = null)
        {
            Header(config.Title, config.Message);
            var answer = (await ConsoleScreen.AskAsync($"{config.OkText}/{config.CancelText} y/n"))?.Trim().ToLowerInvariant();
            return answer == "y" || answer == "yes";
        }

        public async Task<PromptResult> PromptAsync(PromptConfig config, CancellationToken? cancelToken = null)
        {
            Header(config.Title, config.Message);
            var kind = config.InputType == InputType.Password ? "password" : config.InputType == InputType.Number ? "number" : "text";
            var answer = await ConsoleScreen.AskAsync($"{kind} (Enter = {config.OkText}, {CancelAnswer} = {config.CancelText})");
            if (answer == null || answer.Trim() == CancelAnswer) return new PromptResult(false, config.Text ?? string.Empty);
            return new PromptResult(true, answer.Length == 0 ? config.Text ?? string.Empty : answer);
        }

        public void ShowLoading(string title = null, MaskType? maskType = null)
        {
            LoadingTitle = title ?? string.Empty;
            ConsoleScreen.Print("… " + title);
        }

        public void HideLoading() => LoadingTitle = null;

        public IProgressDialog Progress(string title = null, Action onCancel = null, string cancelText = null, bool show = true, MaskType? maskType = null)
        {
            var dialog = new ConsoleProgress(title, onCancel, cancelText);
            if (show) dialog.Show();
            return dialog;
        }

        public IDisposable Toast(ToastConfig cfg)
        {
            ConsoleScreen.Print("toast: " + cfg.Message);
            return new Nothing();
        }

        sealed class Nothing : IDisposable { public void Dispose() { } }
    }

    /// <summary>
    /// A progress dialog on the console. While it shows with a cancel action, it puts itself in
    /// front of ConsoleScreen.CommandHandler and takes the command "cancel": it hides and calls
    /// the action. Other commands pass on to the screen.
    /// </summary>
    public class ConsoleProgress : IProgressDialog
    {
        readonly Action _onCancel;
        readonly string _cancelText;
        Action<string> _next, _handler;
        int _percent;

        public ConsoleProgress(string title, Action onCancel, string cancelText)
        {
            Title = title;
            _onCancel = onCancel;
            _cancelText = cancelText;
        }

        public string Title { get; set; }
        public bool IsShowing { get; private set; }

        public int PercentComplete
        {
            get => _percent;
            set
            {
                var changed = _percent != value;
                _percent = value;
                if (changed && IsShowing) ConsoleScreen.Print($"… {Title} {value}%");
            }
        }

        public void Show()
        {
            if (IsShowing) return;
            IsShowing = true;
            if (_onCancel == null)
            {
                ConsoleScreen.Print($"… {Title} {_percent}%");
                return;
            }
            ConsoleScreen.Print($"… {Title} {_percent}% (type 'cancel': {_cancelText ?? "Cancel"})");
            _next = ConsoleScreen.CommandHandler;
            _handler = line =>
            {
                if (IsShowing && line.Trim().Equals("cancel", StringComparison.OrdinalIgnoreCase))
                {
                    ConsoleScreen.Print($"… {Title}: {_cancelText ?? "Cancel"}");
                    Hide();
                    _onCancel();
                }
                else _next?.Invoke(line);
            };
            ConsoleScreen.CommandHandler = _handler;
        }

        public void Hide()
        {
            IsShowing = false;
            if (_handler != null && ConsoleScreen.CommandHandler == _handler) ConsoleScreen.CommandHandler = _next;
        }

        public void Dispose() => Hide();
    }
}
