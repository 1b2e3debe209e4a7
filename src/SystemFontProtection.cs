/*
 * Marks a scanned font as a Windows font when it is flagged as a system font, sits directly in the
 * Windows Fonts folder and has a listed file name, then sets its protection text and reason. The
 * three lists are checked in order, so a name found in more than one list takes the first list's
 * category. Fonts that are not Windows fonts get collection or manual-lock text instead, and their
 * IsProtected is left untouched.
 */
using System.IO;

namespace FontHarbor;

/// <summary>
/// Decides which scanned fonts are Windows' own. A font counts only when it is registered
/// machine-wide, lies in the Windows Fonts folder and its file name is on the Windows 11 font list
/// (https://learn.microsoft.com/en-us/typography/fonts/windows_11_font_list, language fonts
/// included), so a third-party font installed for all users is not mistaken for a Windows font.
/// A trailing * in a list entry matches any file name that starts with the text before it.
/// </summary>
public static class SystemFontProtection
{
    /// <summary>
    /// File names are kept lowercase because Listed compares them, with an ordinal case-sensitive
    /// match, against the lowercased file name.
    /// </summary>
    private static readonly string[] SystemUi =
    [
        "segoeui.ttf", "segoeuib.ttf", "segoeuii.ttf", "segoeuiz.ttf", "segoeuil.ttf", "segoeuisl.ttf", "seguili.ttf", "seguisb.ttf", "seguisbi.ttf",
        "seguisli.ttf", "seguibl.ttf", "seguibli.ttf", "seguiemj.ttf", "seguihis.ttf", "seguisym.ttf", "seguivar.ttf", "segmdl2.ttf", "segoeicons.ttf",
        "holomdl2.ttf", "marlett.ttf", "msyh.ttc", "msyhbd.ttc", "msyhl.ttc"
    ];

    /// <summary>
    /// Checked second, so a name here is labelled 语言支持 only if SystemUi does not list it.
    /// </summary>
    private static readonly string[] Language =
    [
        "simsun.ttc", "simsunb.ttf", "simsunextg.ttf", "simhei.ttf", "simkai.ttf", "simfang.ttf", "deng.ttf", "dengb.ttf", "dengl.ttf", "msjh.ttc",
        "msjhbd.ttc", "msjhl.ttc", "mingliub.ttc", "mingliu.ttc", "kaiu.ttf", "malgun.ttf", "malgunbd.ttf", "malgunsl.ttf", "batang.ttc", "gulim.ttc",
        "yugoth*", "yumin*", "msgothic.ttc", "msmincho.ttc", "meiryo.ttc", "meiryob.ttc", "biz-ud*", "uddigikyokashon*", "nirmala*", "ebrima.ttf",
        "ebrimabd.ttf", "gadugi.ttf", "gadugib.ttf", "leelawui.ttf", "leelauisl.ttf", "leeluisl.ttf", "leelawad.ttf", "leelawdb.ttf", "himalaya.ttf",
        "javatext.ttf", "monbaiti.ttf", "msyi.ttf", "mmrtext.ttf", "mmrtextb.ttf", "ntailu.ttf", "ntailub.ttf", "phagspa.ttf", "phagspab.ttf", "taile.ttf",
        "taileb.ttf", "sylfaen.ttf", "aldhabi.ttf", "andlso.ttf", "arabtype.ttf", "simpo.ttf", "simpbdo.ttf", "simpfxo.ttf", "trado.ttf", "tradbdo.ttf",
        "urdtype.ttf", "urdtypeb.ttf", "david.ttf", "davidbd.ttf", "frank.ttf", "mriam.ttf", "mriamc.ttf", "nrkis.ttf", "rod.ttf", "angsana.ttc",
        "angsau.ttc", "browalia.ttc", "browau.ttc", "cordia.ttc", "cordiau.ttc", "daunpenh.ttf", "dokchamp.ttf", "estre.ttf", "euphemia.ttf",
        "gautami.ttf", "gautamib.ttf", "iskpota.ttf", "iskpotab.ttf", "kalinga.ttf", "kalingab.ttf", "kartika.ttf", "kartikab.ttf", "khmerui.ttf",
        "khmeruib.ttf", "kokila*", "laoui.ttf", "laouib.ttf", "latha.ttf", "lathab.ttf", "mangal.ttf", "mangalb.ttf", "moolbor.ttf", "plantc.ttf",
        "raavi.ttf", "raavib.ttf", "shonar.ttf", "shonarb.ttf", "shruti.ttf", "shrutib.ttf", "tunga.ttf", "tungab.ttf", "utsaah*", "aparaj*", "vani.ttf",
        "vanib.ttf", "vijaya.ttf", "vijayab.ttf", "vrinda.ttf", "vrindab.ttf", "arialnova*", "georgiapro*", "gillsansnova*", "nhaasgrotesk*",
        "rockwellnova*", "verdanapro*"
    ];

    /// <summary>
    /// Checked last; every match here is labelled Windows预装.
    /// </summary>
    private static readonly string[] Preinstalled =
    [
        "arial.ttf", "arialbd.ttf", "arialbi.ttf", "ariali.ttf", "ariblk.ttf", "bahnschrift.ttf", "calibri.ttf", "calibrib.ttf", "calibrii.ttf",
        "calibril.ttf", "calibrili.ttf", "calibriz.ttf", "cambria.ttc", "cambriab.ttf", "cambriai.ttf", "cambriaz.ttf", "candara.ttf", "candarab.ttf",
        "candarai.ttf", "candaral.ttf", "candarali.ttf", "candaraz.ttf", "cascadiacode.ttf", "cascadiamono.ttf", "comic.ttf", "comicbd.ttf",
        "comici.ttf", "comicz.ttf", "consola.ttf", "consolab.ttf", "consolai.ttf", "consolaz.ttf", "constan.ttf", "constanb.ttf", "constani.ttf",
        "constanz.ttf", "corbel.ttf", "corbelb.ttf", "corbeli.ttf", "corbell.ttf", "corbelli.ttf", "corbelz.ttf", "cour.ttf", "courbd.ttf",
        "courbi.ttf", "couri.ttf", "framd.ttf", "framdit.ttf", "gabriola.ttf", "georgia.ttf", "georgiab.ttf", "georgiai.ttf", "georgiaz.ttf",
        "impact.ttf", "inkfree.ttf", "l_10646.ttf", "lucon.ttf", "micross.ttf", "mvboli.ttf", "pala.ttf", "palab.ttf", "palabi.ttf", "palai.ttf",
        "segoepr.ttf", "segoeprb.ttf", "segoesc.ttf", "segoescb.ttf", "sitkavf.ttf", "sitkavf-italic.ttf", "symbol.ttf", "tahoma.ttf", "tahomabd.ttf",
        "times.ttf", "timesbd.ttf", "timesbi.ttf", "timesi.ttf", "trebuc.ttf", "trebucbd.ttf", "trebucbi.ttf", "trebucit.ttf", "verdana.ttf",
        "verdanab.ttf", "verdanai.ttf", "verdanaz.ttf", "webdings.ttf", "wingding.ttf"
    ];

    public static void Apply(FontItem font)
    {
        // DoNotVerify returns the path even if the folder does not exist. An empty result makes
        // inFontsFolder false, so no font becomes a Windows font.
        var fontsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Fonts, Environment.SpecialFolderOption.DoNotVerify);
        // Only the file's own directory is compared, so a font in a subfolder of Fonts does not
        // count. The trailing separator is trimmed so that C:\Windows\Fonts\ equals
        // C:\Windows\Fonts.
        var inFontsFolder = fontsFolder != "" && string.Equals(Path.GetDirectoryName(Path.GetFullPath(font.FilePath)),
            Path.GetFullPath(fontsFolder).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        var file = Path.GetFileName(font.FilePath).ToLowerInvariant();
        // For example, a system-flagged msyh.ttc in the Fonts folder becomes 系统界面, while the same
        // file not flagged as system gets an empty kind.
        font.SystemProtectionKind = !font.IsSystem || !inFontsFolder ? ""
            : Listed(SystemUi, file) ? "系统界面" : Listed(Language, file) ? "语言支持" : Listed(Preinstalled, file) ? "Windows预装" : "";
        // An empty kind is the only signal that the font is not a Windows font.
        font.IsWindowsFont = font.SystemProtectionKind != "";
        // Only one text applies, in the order Windows font, then collection, then manual lock, so
        // a locked collection shows 集合保护.
        if (font.IsWindowsFont)
        {
            // Windows fonts are always protected, whatever Scan set.
            font.IsProtected = true;
            font.ProtectionText = "系统保护 · " + font.SystemProtectionKind;
            // The default arm covers the preinstalled kind, since only three non-empty kinds can
            // reach this switch.
            font.ProtectionReason = font.SystemProtectionKind switch
            {
                "系统界面" => "Windows 界面、图标或表情使用的字体，删除后系统界面可能显示异常。",
                "语言支持" => "Windows 的语言支持字体，删除后对应语言的文字可能无法正常显示。",
                _ => "Windows 预装字体，系统组件和常用程序依赖它显示文字。"
            };
        }
        // IsProtected stays as Scan set it: a collection file holds several faces, and deleting it
        // through one entry would remove the others too.
        else if (font.IsCollection) { font.ProtectionText = "集合保护"; font.ProtectionReason = "字体集合文件包含多个字体，删除会同时移除其中所有字体。"; }
        else if (font.IsUserLocked) { font.ProtectionText = "手动锁定"; font.ProtectionReason = "已在字港中手动锁定，解锁后才能删除。"; }
        else { font.ProtectionText = ""; font.ProtectionReason = ""; }
    }

    /// <summary>
    /// For example, nirmala* matches nirmalab.ttf, while arial.ttf does not match arialbd.ttf.
    /// </summary>
    private static bool Listed(string[] names, string file) =>
        names.Any(name => name.EndsWith('*') ? file.StartsWith(name[..^1], StringComparison.Ordinal) : file == name);
}
