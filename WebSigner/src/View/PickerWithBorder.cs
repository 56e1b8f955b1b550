/*
 * Declares a Picker subclass that adds no members of its own.
 */
using Xamarin.Forms;

namespace WebSigner.View
{
    public class PickerWithBorder : Picker
    {
        
    }
}
