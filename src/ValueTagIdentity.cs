/*
 * Declares an empty class with no fields, properties or methods.
 */
using System.Windows.Controls;

namespace IxreLix
{
    class ValueTagIdentity
    {
    }
}
