/*
 * Holds a fixed catalogue of decoration items and looks them up by name. All is the single source
 * of items. Get builds a name-keyed dictionary from it on first use and answers later lookups from
 * that cache. IsPro layers the pro flag over Get. Outfit checks saved names and decides pro status
 * through these two methods, so any name absent from All counts as unknown and not pro.
 */
using System.Collections.Generic;
namespace Zalbevel {
  internal static class Decor {
    /// <summary>
    /// Names are expected to be distinct, because a later entry with the same Name would replace an
    /// earlier one in the lookup map. Every head, neck and face entry is marked pro; every hands
    /// and body entry is not. That split is what Outfit.DropPro relies on. "arms" is the entry
    /// Outfit.Items adds for any hands choice.
    /// </summary>
    public static readonly DecorItem[] All = new DecorItem[] {
      //            name          pro   slot      lift   top   width  cap    extra  ratio  ru       en          descRu                    descEn
      new DecorItem("ushanka",    true, "head",      0,  29,  116,   96, true,  false, 0.80, "Ушанка",  "Ushanka", "Ушанка",           "Ushanka"),
      new DecorItem("icecrown",   true, "head",      0,  56,   80,   46, true,  false, 0.80, "Корона",  "Crown",   "Ледяная корона",   "Ice crown"),
      new DecorItem("wreath",     true, "head",      0,  41,  104,   34, true,  false, 0.80, "Венок",   "Wreath",  "Еловый венок",     "Fir wreath"),
      new DecorItem("elfhat",     true, "head",      4,  63,  100,   82, true,  false, 0.80, "Эльф",    "Elf",     "Колпак эльфа",     "Elf hat"),
      new DecorItem("santahat",   true, "head",      4,  60,  104,   80, false, false, 0.80, "Колпак",  "Santa",   "Колпак Деда Мороза","Santa hat"),
      new DecorItem("scarf_blue",    true, "neck",  0, -66,  108,   80, false, false, 0.70, "Синий",   "Blue",    "Шарф сине-белый",    "Blue scarf"),
      new DecorItem("scarf_green",   true, "neck",  0, -66,  108,   80, true,  false, 0.70, "Зелёный", "Green",   "Шарф зелёно-красный","Green scarf"),
      new DecorItem("scarf_yellow",  true, "neck",  0, -66,  108,   80, true,  false, 0.70, "Жёлтый",  "Yellow",  "Шарф жёлто-зелёный", "Yellow scarf"),
      new DecorItem("scarf_pink",    true, "neck",  0, -66,  108,   80, true,  false, 0.70, "Розовый", "Pink",    "Шарф розово-фиолетовый","Pink scarf"),
      new DecorItem("snood",      true, "neck",      0, -42,  100,   36, true,  false, 0.70, "Снуд",    "Snood",   "Вязаный снуд",     "Knit snood"),
      new DecorItem("beads",      true, "neck",      0, -45,  112,   34, true,  false, 0.70, "Бусы",    "Beads",   "Бусы-гирлянда",    "Light beads"),
      new DecorItem("bowtie",     true, "neck",      0, -49,   40,   22, true,  false, 0.70, "Бабочка", "Bow tie", "Бабочка",          "Bow tie"),
      new DecorItem("mouth_o",    true, "face",     -3, -19,   22,   18, true,  true,  0.50, "Удивление","Surprised","Удивлённая улыбка","Surprised"),
      new DecorItem("mouth_sly",  true, "face",     -4, -14,   36,   16, true,  true,  0.50, "Хитрая",  "Sly",     "Хитрая улыбка",    "Sly smile"),
      new DecorItem("blush",      true, "face",     -4,  -5,   64,   18, false, true,  0.45, "Румянец", "Blush",   "Румянец",          "Blush"),
      new DecorItem("roundglasses",true,"face",     -2,  14,   64,   24, true,  true,  0.76, "Очки",    "Glasses", "Круглые очки",     "Round glasses"),
      new DecorItem("moustache",  true, "face",     -6,  -9,   36,   14, true,  true,  0.62, "Усы",     "Moustache","Усы",             "Moustache"),
      new DecorItem("beard",      true, "face",     -3, -31,   78,   58, true,  true,  0.72, "Борода",  "Beard",   "Борода Деда Мороза","Santa beard"),
      new DecorItem("arms",       false,"hands",     0,  16,  236,   60, false, false,-0.50, "Ветки",   "Twigs",   "Руки-ветки",       "Twig arms"),
      new DecorItem("lantern",    false,"hands",   107,  18,   30,   52, true,  false,-0.45, "Фонарик", "Lantern", "Фонарик",          "Lantern"),
      new DecorItem("candycane",  false,"hands",   105,  14,   26,   72, true,  false,-0.45, "Леденец", "Candy cane","Леденец-тросточка","Candy cane"),
      new DecorItem("gift",       false,"hands",   106,  26,   36,   36, true,  false,-0.45, "Подарок", "Gift",    "Подарок",          "Gift"),
      new DecorItem("cocoa",      false,"hands",   107,  33,   34,   54, true,  false,-0.45, "Какао",   "Cocoa",   "Кружка какао",     "Cocoa mug"),
      new DecorItem("ornbuttons", false,"body",      0,   5,   28,   54, true,  false, 0.50, "Шарики",  "Baubles", "Пуговицы-шарики",  "Bauble buttons"),
      new DecorItem("vest",       false,"body",      0,   1,   92,   90, true,  false, 0.30, "Жилетка", "Vest",    "Жилетка",          "Vest"),
      new DecorItem("belt",       false,"body",      0, -27,  104,   30, true,  false, 0.35, "Ремень",  "Belt",    "Ремень",           "Belt"),
    };

    /// <summary>
    /// Stays null until the first Get with a non-empty name, then is filled once from All and kept
    /// from then on.
    /// </summary>
    private static Dictionary<string, DecorItem> map;
    public static DecorItem Get(string n) {
      // Null and empty names return null before the cache is touched, which is how an outfit's
      // empty slots come out as unknown.
      if (string.IsNullOrEmpty(n)) return null;
      if (map == null) { map = new Dictionary<string, DecorItem>(); foreach (DecorItem d in All) map[d.Name] = d; }
      // The lookup uses the default ordinal comparer, so it is case-sensitive. "none" is not in
      // All, so it also yields null.
      DecorItem v; return map.TryGetValue(n, out v) ? v : null;
    }
    /// <summary>
    /// False for null, empty, "none" and unknown names, so callers can pass any slot value
    /// directly. For example, IsPro("bowtie") is true and IsPro("gift") is false.
    /// </summary>
    public static bool IsPro(string n) { DecorItem d = Get(n); return d != null && d.Pro; }
  }
}
