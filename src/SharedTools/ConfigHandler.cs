/*
 * Loads the public properties of a configuration class from same-named values under a policy key
 * in the local machine registry, and can write them back. Properties without a registry value keep
 * their defaults, and with logging on every property is logged afterwards. Strings are stored as
 * string values, while bools and other types are stored as DWORDs, so a bool reads back as 1 or 0.
 */
using System;
using System.Reflection;
using Microsoft.Win32;

public static class ConfigHandler
{
    /// <summary>
    /// Registry path under HKEY_LOCAL_MACHINE, used for both reading and writing; it is public and
    /// mutable.
    /// </summary>
    public static string RegKeyPolicyBase = "SOFTWARE\\Policies\\RalreZa\\unknown";

    #region Get Registry Configuration

    public static void GetConfiguration(Type configClass, bool logConfig = false)
    {
        GetValuesFromRegistry(configClass, logConfig);
    }

    private static void GetValuesFromRegistry(Type configClass, bool logConfig = false)
    {
        var properties = configClass.GetProperties();

        // Get the registry key from the current policy
        var regKey = Registry.LocalMachine.OpenSubKey(RegKeyPolicyBase);
        if (regKey != null)
        {
            try
            {
                foreach (PropertyInfo propertyInfo in properties)
                {
                    // A missing value yields null, which leaves the property as it is.
                    var value = regKey.GetValue(propertyInfo.Name);
                    if (value != null)
                    {
                        // The target passed to SetValue is a Type object, which reflection ignores
                        // for static properties, so these properties are expected to be static.
                        if (value.GetType() == typeof(string))
                            propertyInfo.SetValue(typeof(string), value);
                        else
                        {
                            // DWORDs arrive as int, and a bool is true only for 1, so a stored 2
                            // gives false. Other value kinds make the cast throw, which ends the
                            // loop and leaves later properties unchanged.
                            if (propertyInfo.PropertyType == typeof(bool))
                                propertyInfo.SetValue(typeof(bool), (int)value == 1);
                            else
                                propertyInfo.SetValue(typeof(int), (int)value);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (logConfig)
                    LogWriter.Info("Cannot read configuration from registry, using default values: " + e.Message);
            }
        }
        else
        {
            if (logConfig)
                LogWriter.Info("Cannot read configuration from registry, using default values.");
        }

        if (logConfig == false)
            return;

        foreach (var propertyInfo in properties)
            LogWriter.Info($"Configuration: {propertyInfo.Name} = {propertyInfo.GetValue(propertyInfo.PropertyType)}");
    }

    #endregion

    #region Store Registry Configuration

    public static void StoreConfiguration()
    {
        SetValuesToRegistry(typeof(ConfigHandler));
    }

    private static void SetValuesToRegistry(Type configClass)
    {
        var properties = configClass.GetProperties();
        try
        {
            // Opens the key as writable or creates it; failures such as missing rights on
            // HKEY_LOCAL_MACHINE are caught and logged.
            var regKey = Registry.LocalMachine.OpenSubKey(RegKeyPolicyBase, RegistryKeyPermissionCheck.ReadWriteSubTree)
                         ?? Registry.LocalMachine.CreateSubKey(RegKeyPolicyBase,
                             RegistryKeyPermissionCheck.ReadWriteSubTree);

            foreach (PropertyInfo propertyInfo in properties)
            {
                if (propertyInfo.PropertyType == typeof(string))
                    regKey?.SetValue(propertyInfo.Name, propertyInfo.GetValue(typeof(string))!, RegistryValueKind.String);
                else if (propertyInfo.PropertyType == typeof(bool))
                    regKey?.SetValue(propertyInfo.Name, (bool)propertyInfo.GetValue(typeof(bool))! ? 1 : 0, RegistryValueKind.DWord);
                else
                    regKey?.SetValue(propertyInfo.Name, propertyInfo.GetValue(typeof(int))!, RegistryValueKind.DWord);
            }
        }
        catch (Exception e)
        {
            LogWriter.Error("Cannot write configuration to registry: " + e.Message);
        }
    }

    #endregion
}
