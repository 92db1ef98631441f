/*
 * Saves and loads typed values in the app's local settings container, or in an in-process
 * dictionary when that container cannot be reached; fallback values last only for the process.
 * Loaders return the caller's default whenever the stored value is missing or has a different
 * type.
 */
using System;
using System.Collections.Generic;
using RalteNor.Core.Logging;
using Windows.Storage;

namespace RalteNor.Client.Services;

public static class LocalSettingsHelper
{
    /// <summary>
    /// Null until the first probe; the outcome is then cached for the process.
    /// </summary>
    private static bool? _appDataAvailable;
    private static readonly Dictionary<string, object?> _fallback = new();

    private static bool IsAppDataAvailable
    {
        get
        {
            if (_appDataAvailable.HasValue)
            {
                return _appDataAvailable.Value;
            }

            try
            {
                // Any exception from reaching LocalSettings sends all later reads and writes to
                // the dictionary.
                _ = ApplicationData.Current.LocalSettings;
                _appDataAvailable = true;
            }
            catch
            {
                _appDataAvailable = false;
            }

            return _appDataAvailable.Value;
        }
    }

    private const string LogLevelKey = "Logging.Level";

    public static void SaveLogLevel(LogLevel level)
    {
        SaveSetting(LogLevelKey, (int)level);
    }

    public static LogLevel LoadLogLevel()
    {
        var raw = LoadRaw(LogLevelKey);
        // An int outside the enum, such as 99, falls back to Normal.
        if (raw is int intVal && Enum.IsDefined(typeof(LogLevel), intVal))
        {
            return (LogLevel)intVal;
        }
        return LogLevel.Normal;
    }

    public static void SaveSetting(string key, object? value)
    {
        if (IsAppDataAvailable)
        {
            ApplicationData.Current.LocalSettings.Values[key] = value;
            return;
        }

        _fallback[key] = value;
    }

    public static int LoadInt(string key, int defaultValue)
    {
        var raw = LoadRaw(key);
        // The type must match exactly, so a value stored as the double 3.0 returns defaultValue
        // here.
        if (raw is int intVal)
        {
            return intVal;
        }
        return defaultValue;
    }

    public static double LoadDouble(string key, double defaultValue)
    {
        var raw = LoadRaw(key);
        if (raw is double dblVal)
        {
            return dblVal;
        }
        return defaultValue;
    }

    public static string LoadString(string key, string defaultValue = "")
    {
        var raw = LoadRaw(key);
        return raw as string ?? defaultValue;
    }

    private static object? LoadRaw(string key)
    {
        if (IsAppDataAvailable)
        {
            ApplicationData.Current.LocalSettings.Values.TryGetValue(key, out var value);
            return value;
        }

        _fallback.TryGetValue(key, out var fallbackValue);
        return fallbackValue;
    }
}
