/*
 * Reads localised strings from the embedded Strings resources for a settable culture, either from
 * code through Get and Format or from XAML through LocExtension. Culture defaults to the current
 * UI culture, and it also decides IsRightToLeft.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Windows;
using System.Windows.Markup;

namespace CamDock.Host.Resources;

/// <summary>Localisation: every string lives in one .resx per language and is read with
/// a ResourceManager.</summary>
public static class L
{
    private static readonly ResourceManager Rm = new("CamDock.Host.Resources.Strings", typeof(L).Assembly);

    public static CultureInfo Culture { get; set; } = CultureInfo.CurrentUICulture;

    public static bool IsRightToLeft => Culture.TextInfo.IsRightToLeft;

    /// <summary>
    /// A missing key yields the key itself instead of null, so an absent translation shows as its
    /// key.
    /// </summary>
    public static string Get(string key) => Rm.GetString(key, Culture) ?? key;

    public static string Format(string key, params object[] args) => string.Format(Culture, Get(key), args);
}

/// <summary>XAML: `{loc:Loc Fix_Title}`.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension(string key) : MarkupExtension
{
    public string Key { get; set; } = key;
    /// <summary>
    /// The string is looked up once, when the XAML is loaded, so changing Culture later does not
    /// update elements that are already built.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => L.Get(Key);
}
