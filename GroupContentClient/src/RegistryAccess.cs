using Microsoft.Win32;

namespace Libraries
{
    // The group settings, kept as strings under one per-user registry key of the project's own
    // (under Mono, in the user's home folder).
    public static class RegistryAccess
    {
        private const string KeyPath = @"Software\Spectrum";

        // The value as a string, or null where there is none.
        public static string GetValue(string Name)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                object value = key.GetValue(Name);
                return value == null ? null : value.ToString();
            }
        }

        public static string GetValueOnce(string Name)
        {
            return GetValue(Name);
        }

        public static void SetValue(string Name, string Value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
                key.SetValue(Name, Value);
        }

        public static void SetValueOnce(string Name, string Value)
        {
            SetValue(Name, Value);
        }

        // Quiet where the value is missing.
        public static void DeleteValue(string Name)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
                key.DeleteValue(Name, false);
        }
    }
}
