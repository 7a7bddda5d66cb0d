/*
 * Attribute that carries a text label; the explicit enum cast reads it from the enum member's
 * field, or else uses the member's name.
 */
using System;
using System.Reflection;

namespace Vellevio.Dalmetia
{
    class Description : Attribute
    {
        public string Text;
        public Description(string text) => Text = text;

        public static explicit operator Description(System.Enum en)
            => ((Description)GetCustomAttribute(en.GetType().GetField(en.ToString()),
                    typeof(Description))) ?? new Description(en.ToString());
    }
}
