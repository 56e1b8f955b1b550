/*
 * Persists in-progress app state in the app's private shared preferences: a State value, an
 * operation identifier and an array of CurrentDocument, under keys prefixed "ActualState". Each
 * getter reads its key on every access and returns a fallback instead of throwing. Each setter
 * opens its own editor and applies one key, so writes to different properties are never grouped.
 */
using System;
using System.Text;
using System.Text.Json;

using Android.Content;
using Android.App;

namespace WebSigner
{
    public class ActualState : IActualState
    {
        #region Constructor

        /// <summary>
        ///     Initializes the <see cref="ActualState"/> object.
        /// </summary>
        public ActualState()
        {
            Context context = Application.Context;
            // The file is named after the package, the same name the other settings classes open,
            // so key names must stay distinct across them.
            _preferences = context.GetSharedPreferences(context.PackageName, FileCreationMode.Private);
        }

        #endregion

        #region Private memebers

        readonly ISharedPreferences _preferences;

        #endregion

        #region IActualState implementation

        /// <summary>
        ///     Gets or sets the current state of the application.
        /// </summary>
        public State CurrentState
        {
            get
            {
                try
                {
                    // A missing key gives 0 cast to State; a stored value of another type makes
                    // GetInt throw, which the catch turns into State.None.
                    return (State)_preferences.GetInt("ActualStateCurrentState", 0);
                }
                catch
                {
                    return State.None;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutInt("ActualStateCurrentState", (int)value);
                    // Apply updates the in-memory preferences at once and writes to disk in the
                    // background, so a read right after sees the new value.
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the identifier of the current operation.
        /// </summary>
        public String OperationId
        {
            get
            {
                try
                {
                    return _preferences.GetString("ActualStateOperationId", null);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutString("ActualStateOperationId", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the list of the current documents.
        /// </summary>
        public CurrentDocument[] Documents
        {
            get
            {
                try
                {
                    var valueText = _preferences.GetString("ActualStateDocuments", null);
                    if (valueText == null)
                    {
                        return null;
                    }
                    // Stored as one JSON array string; text that fails to parse reads as null, the
                    // same as nothing saved.
                    return JsonSerializer.Deserialize<CurrentDocument[]>(valueText);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    // Writing a null string makes Android remove the key.
                    var valueText = value == null ? null : JsonSerializer.Serialize(value);
                    valueEditor.PutString("ActualStateDocuments", valueText);
                    valueEditor.Apply();
                }
            }
        }

        #endregion
    }
}
