/*
 * Application exception with a ShowError flag, alongside the usual message and inner-exception
 * constructors.
 */
using System;

namespace WebSigner.Exceptions
{
    class WebSignerException : Exception
    {
        public bool ShowError { get { return _showError; } set { _showError = value; } }
        /// <summary>
        /// Defaults to true, so only the two constructors that take showError can turn it off.
        /// </summary>
        private bool _showError = true;

        public WebSignerException()
        {

        }

        public WebSignerException(string message) : base(message)
        {

        }

        public WebSignerException(string message, bool showError) : base(message)
        {
            _showError = showError;
        }

        public WebSignerException(string message, Exception inner) : base(message, inner)
        {

        }

        public WebSignerException(string message, Exception inner, bool showError) : base(message, inner)
        {
            _showError = showError;
        }
    }
}
