/*
 * Lazily loads three WPF resource dictionaries compiled into the MicroscopeCommon assembly and
 * keeps each in a static field, so all callers of one property share the same dictionary instance.
 * Each getter reads its XAML through Application.LoadComponent the first time it is used.
 */
using System;
using System.Windows;

namespace MicroscopeCommon.Resources
{
    public static class SharedResources
    {
        private static ResourceDictionary panelResources;
        private static ResourceDictionary commonResources;
        private static ResourceDictionary mainWindowResources;

        public static ResourceDictionary CommonResources
        {
            get
            {
                // A null field means the dictionary is not loaded yet; after the first load the
                // kept instance is returned without reading the XAML again.
                if (commonResources == null)
                {
                    // The relative URI names a XAML resource inside the MicroscopeCommon assembly;
                    // the cast throws if that resource's root element is not a ResourceDictionary.
                    commonResources = (ResourceDictionary)Application.LoadComponent(new Uri("/MicroscopeCommon;component/Resources/CommonResources.xaml", UriKind.Relative));
                }
                return commonResources;
            }
        }

        public static ResourceDictionary PanelResources
        {
            get
            {
                if (panelResources == null)
                {
                    panelResources = (ResourceDictionary)Application.LoadComponent(new Uri("/MicroscopeCommon;component/Resources/PanelResources.xaml", UriKind.Relative));
                }
                return panelResources;
            }
        }

        public static ResourceDictionary MainWindowResources
        {
            get
            {
                if (mainWindowResources == null)
                {
                    mainWindowResources =
                        (ResourceDictionary)Application.LoadComponent(
                            new Uri("/MicroscopeCommon;component/Resources/MainWindowResources.xaml", UriKind.Relative));
                }
                return mainWindowResources;
            }
        }
    }
}
