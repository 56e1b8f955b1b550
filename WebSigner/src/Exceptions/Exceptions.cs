/*
 * Declares separate exception types so that callers can tell failures apart by type instead of by
 * message text. Each type has the same three constructors: one with no arguments, one taking a
 * message, and one taking a message and an inner exception. Each constructor passes its arguments
 * unchanged to the base class. Every type derives directly from System.Exception except
 * UnableToVisualizeException, which derives from WebSignerException. Only KeyInvalidatedException
 * is public; the rest are internal, so code outside this assembly cannot name them in a catch
 * clause.
 */
using System;

namespace WebSigner.Exceptions
{
    /// <summary>
    /// This is the only public type here, so other assemblies can catch it by name. Because it
    /// derives straight from Exception, a catch on Exception also takes it.
    /// </summary>
    public class KeyInvalidatedException : Exception
    {
        public KeyInvalidatedException()
        {
        }

        public KeyInvalidatedException(String message) : base(message)
        {
        }

        /// <summary>
        /// Passing the caught exception as the inner one keeps its type and stack trace reachable
        /// through InnerException on the new exception.
        /// </summary>
        public KeyInvalidatedException(String message, Exception ex) : base(message, ex)
        {
        }
    }

    internal class PasswordBlockedException : Exception
    {
        public PasswordBlockedException()
        {
        }

        public PasswordBlockedException(String message) : base(message)
        {
        }

        public PasswordBlockedException(String message, Exception ex) : base(message, ex)
        {
        }
    }

    internal class StoreNotSupportedException : Exception
    {
        public StoreNotSupportedException()
        {
        }

        public StoreNotSupportedException(String message) : base(message)
        {
        }

        public StoreNotSupportedException(String message, Exception ex) : base(message, ex)
        {
        }
    }

    internal class PermissionsException : Exception
    {
        public PermissionsException()
        {
        }

        public PermissionsException(String message) : base(message)
        {
        }

        public PermissionsException(String message, Exception ex) : base(message, ex)
        {
        }
    }

    internal class CanceledByUserException : Exception
    {
        public CanceledByUserException()
        {
        }

        public CanceledByUserException(String message) : base(message)
        {
        }

        public CanceledByUserException(String message, Exception ex) : base(message, ex)
        {
        }
    }

    internal class IAMException : Exception
    {
        public IAMException()
        {
        }

        public IAMException(String message) : base(message)
        {
        }

        public IAMException(String message, Exception ex) : base(message, ex)
        {
        }
    }

    internal class KeyPointException : Exception
    {
        public KeyPointException()
        {
        }

        public KeyPointException(String message) : base(message)
        {
        }

        public KeyPointException(String message, Exception ex) : base(message, ex)
        {
        }
    }

    internal class MissingSettingsException : Exception
    {
        public MissingSettingsException()
        {
        }

        public MissingSettingsException(String message) : base(message)
        {
        }

        public MissingSettingsException(String message, Exception ex) : base(message, ex)
        {
        }
    }

    internal class NoFileFoundException : Exception
    {
        public NoFileFoundException()
        {
        }

        public NoFileFoundException(String message) : base(message)
        {
        }

        public NoFileFoundException(String message, Exception ex) : base(message, ex)
        {
        }
    }

    internal class PinBlockedException : Exception
    {
        public PinBlockedException()
        {
        }

        public PinBlockedException(String message) : base(message)
        {
        }

        public PinBlockedException(String message, Exception ex) : base(message, ex)
        {
        }
    }

    /// <summary>
    /// Unlike the other types here, this one derives from WebSignerException. A catch block for
    /// WebSignerException therefore handles it, while the other types in this namespace pass
    /// through such a block.
    /// </summary>
    internal class UnableToVisualizeException : WebSignerException
    {
        public UnableToVisualizeException()
        {
        }

        public UnableToVisualizeException(string message) : base(message)
        {
        }

        /// <summary>
        /// Forwards the message and the inner exception unchanged to the WebSignerException
        /// constructor.
        /// </summary>
        public UnableToVisualizeException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// This type shares no base with WrongPinException or PinBlockedException other than Exception.
    /// A handler must list each of them in its own catch clause, since catching one does not catch
    /// the others.
    /// </summary>
    internal class WrongMZepPinException : Exception
    {
        public WrongMZepPinException()
        {
        }

        public WrongMZepPinException(String message) : base(message)
        {
        }

        public WrongMZepPinException(String message, Exception ex) : base(message, ex)
        {
        }
    }

    internal class WrongPinException : Exception
    {
        /// <summary>
        /// With no message given, Message falls back to the default text that System.Exception
        /// supplies.
        /// </summary>
        public WrongPinException()
        {
        }

        public WrongPinException(String message) : base(message)
        {
        }

        public WrongPinException(String message, Exception ex) : base(message, ex)
        {
        }
    }
}
