/*
 * Resource dictionary class with only an empty constructor and no other members.
 */
using System.Windows;

namespace BelviLin.Styles;

public class Device_Listbox_Methods : ResourceDictionary
{
    public Device_Listbox_Methods()
    {
    }
}
