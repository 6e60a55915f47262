/*
 * Reads machine identity and calls methods on WMI classes through late-bound COM scripting
 * objects. Service connects one locator per namespace and caches the connection. First runs a WQL
 * query and returns its first row. Endpoint caches that row per class in root\WMI, so HasMethod
 * and Call reuse one instance. Every COM object obtained goes through Keep so Dispose can release
 * them all and then empty both caches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace DorroTia.Client.Product.GameAssistant;

internal sealed class WindowsOemWmi : IOemWmi
{
    private readonly List<object> objects = new();
    private readonly Dictionary<string, object> services = new(StringComparer.Ordinal);
    private readonly Dictionary<string, object> endpoints = new(StringComparer.Ordinal);

    /// <summary>
    /// Records each COM object for Dispose; the same object may be recorded more than once, and
    /// duplicates are filtered at release time.
    /// </summary>
    private object Keep(object value) { objects.Add(value); return value; }

    private object Service(string ns)
    {
        // The guard runs on every call, cached or not, so each WMI path throws on non-Windows
        // platforms.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        if (!services.TryGetValue(ns, out var service))
        {
            var locatorType = Type.GetTypeFromProgID("WbemScripting.SWbemLocator") ?? throw new NotSupportedException("WMI 不可用。");
            dynamic locator = Keep(Activator.CreateInstance(locatorType)!);
            services[ns] = service = Keep(locator.ConnectServer(".", ns));
        }
        return service;
    }

    private object First(string ns, string className, string fields = "*")
    {
        dynamic service = Service(ns);
        dynamic items = Keep(service.ExecQuery("SELECT " + fields + " FROM " + className, "WQL", 48));
        // Returns on the first enumerated row; an empty result set falls through to the exception.
        foreach (object item in (IEnumerable)items) return Keep(item);
        throw new NotSupportedException("WMI 类不可用：" + className);
    }

    private dynamic Endpoint(string cls)
    {
        // Each class is queried once; later calls reuse the same instance until Dispose clears the
        // map.
        if (!endpoints.TryGetValue(cls, out var value)) endpoints[cls] = value = First("root\\WMI", cls);
        return value;
    }

    public OemMachine Machine()
    {
        dynamic system = First("root\\CIMV2", "Win32_ComputerSystem", "Manufacturer,Model");
        dynamic bios = First("root\\CIMV2", "Win32_BIOS", "SMBIOSBIOSVersion");
        return new OemMachine((string)system.Manufacturer, (string)system.Model, (string)bios.SMBIOSBIOSVersion);
    }

    public bool HasMethod(string className, string method)
    {
        try
        {
            dynamic definition = Keep(Endpoint(className).Methods_);
            Keep(definition.Item(method));
            return true;
        }
        catch (COMException ex) when (ex.HResult is unchecked((int)0x80041002) or unchecked((int)0x80041010) or unchecked((int)0x8004102E)) { return false; }
    }

    public int Call(string className, string method, string output, string input = null, uint argument = 0)
    {
        dynamic endpoint = Endpoint(className);
        dynamic parameters = null;
        // An in-parameters object is spawned and its one named property set to argument only when
        // input is given; otherwise ExecMethod_ gets null.
        if (input is not null)
        {
            dynamic definition = Keep(endpoint.Methods_);
            dynamic signature = Keep(Keep(definition.Item(method)).InParameters);
            parameters = Keep(signature.SpawnInstance_());
            dynamic property = Keep(Keep(parameters.Properties_).Item(input));
            property.Value = argument;
        }
        dynamic result = endpoint.ExecMethod_(method, parameters);
        if (result is not null) Keep(result);
        // For SetSmartFanMode with a Data input the output is never read and 0 is returned, even
        // if result is null.
        if (input == "Data" && method == "SetSmartFanMode") return 0;
        dynamic returned = Keep(result ?? throw new IOException("WMI 返回值缺失。"));
        dynamic field = Keep(Keep(returned.Properties_).Item(output));
        object value = field.Value ?? throw new IOException("WMI 返回值缺失。");
        // A non-int value is converted to uint and reinterpreted, so 4294967295 becomes -1 instead
        // of overflowing.
        return value is int number ? number : unchecked((int)Convert.ToUInt32(value, System.Globalization.CultureInfo.InvariantCulture));
    }

    public void Dispose()
    {
        // Reference-distinct filtering releases each kept object once, in reverse order of first
        // acquisition, so results go before the services and locators that produced them.
        foreach (object value in objects.Distinct(ReferenceEqualityComparer.Instance).Reverse())
            if (Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
        // Emptying the caches after release means a later call reconnects instead of reusing
        // released objects.
        objects.Clear(); services.Clear(); endpoints.Clear();
    }
}
