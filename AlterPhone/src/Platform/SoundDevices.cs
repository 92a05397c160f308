/*
 * Lists Windows capture and playback device names and maps a saved name back to the device's
 * current NAudio number. A choice made by name therefore survives renumbering. Errors during
 * enumeration end the listing early and keep only the names read so far. Lookup first tries an
 * exact case-insensitive match, then a prefix match in either direction.
 */
using System;
using System.Collections.Generic;
using NAudio.Wave;

namespace AlterPhone.Platform;

/// <summary>Перечень звуковых устройств Windows через NAudio (поиск по имени, устойчивый к сдвигу номеров).</summary>
public static class SoundDevices
{
    public const string DefaultLabel = "Системное по умолчанию";

    public static List<string> Inputs()
    {
        var list = new List<string>();
        try
        {
            for (var i = 0; i < WaveIn.DeviceCount; i++) list.Add(WaveIn.GetCapabilities(i).ProductName);
        }
        catch { /* нет устройств */ }
        return list;
    }

    public static List<string> Outputs()
    {
        var list = new List<string>();
        try
        {
            for (var i = 0; i < WaveOut.DeviceCount; i++) list.Add(WaveOut.GetCapabilities(i).ProductName);
        }
        catch { }
        return list;
    }

    public static int InputIndex(string name) => IndexOf(Inputs(), name);
    public static int OutputIndex(string name) => IndexOf(Outputs(), name);

    private static int IndexOf(List<string> names, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return -1; // -1 = системное по умолчанию
        var i = names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        // For example, a stored "Microphone (USB" matches "Microphone (USB Audio)", and the
        // reverse also matches; a miss leaves -1.
        if (i < 0) i = names.FindIndex(n => n.StartsWith(name, StringComparison.OrdinalIgnoreCase)
            || name.StartsWith(n, StringComparison.OrdinalIgnoreCase));
        return i;
    }
}
