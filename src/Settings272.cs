using Microsoft.Win32;

// The launcher's remembered choices, per user.
internal static class Settings272
{
    const string Key = @"Software\BraviNor\TortaTor272";

    // A missing key, value or registry answers def.
    public static string Get(string name, string def)
    {
        try { using (var k = Registry.CurrentUser.OpenSubKey(Key)) return (k == null ? null : k.GetValue(name) as string) ?? def; }
        catch { return def; }
    }

    // A choice that cannot be remembered is asked again next time, never an error.
    public static void Set(string name, string value)
    {
        try { using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue(name, value ?? ""); }
        catch { }
    }
}
