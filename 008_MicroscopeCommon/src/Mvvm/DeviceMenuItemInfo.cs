/*
 * An immutable description of one device menu entry: which command to bind, its text, an optional
 * parent menu, a command parameter, and an optional property whose value is compared with
 * IsCheckedEquals for a check mark. Only commandSource and menuText are required.
 */
using System;

namespace MicroscopeCommon.Mvvm
{
    public class DeviceMenuItemInfo
    {
        public DeviceMenuItemInfo(string commandSource, string menuText, string parentMenuText = null,
                                  object commandParameter = null, string isCheckedSource = null, object isCheckedEquals = null)
        {
            // Null for either required argument throws at construction; the other four may stay
            // null.
            CommandSource = commandSource ?? throw new ArgumentNullException(nameof(commandSource));
            MenuText = menuText ?? throw new ArgumentNullException(nameof(menuText));
            ParentMenuText = parentMenuText;
            CommandParameter = commandParameter;
            IsCheckedSource = isCheckedSource;
            IsCheckedEquals = isCheckedEquals;
        }

        public string CommandSource { get; }

        public string MenuText { get; }

        public string ParentMenuText { get; }

        public object CommandParameter { get; }

        public string IsCheckedSource { get; }

        public object IsCheckedEquals { get; }
    }
}
