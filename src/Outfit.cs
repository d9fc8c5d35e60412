/*
 * Models a chosen decoration for each body slot and converts it to and from a compact
 * pipe-separated string. ToString writes only the filled slots as key:value parts, and Parse reads
 * them back, keeping only names Decor knows. Clone is therefore a round trip through that text.
 * Items flattens the slots into the Decor names they carry, and DropPro reverts pro choices to an
 * earlier outfit. The static Set methods map preset names to labels, icons and ready-made outfits.
 */
using System.Collections.Generic;
using System.Linq;
namespace Zalbevel {
  /// <summary>
  /// The winter's decoration for the hatless man.
  /// "none" — explicitly take the default off (a service hat or a bow tie replaces it).
  /// Empty string — nothing in that place.
  /// </summary>
  internal sealed class Outfit {
    /// <summary>
    /// These are the preset names. For any other string, OfSet gives an empty outfit, SetLabel
    /// gives the "Dandy" label and SetIcon gives null.
    /// </summary>
    public static readonly string[] Sets = new string[] { "classic", "santa", "queen", "elf", "siberian", "dandy" };

    public string Hat = "";
    public string Neck = "";
    public string Mouth = "";
    public readonly HashSet<string> Face = new HashSet<string>(); // eyes, blush, beard: may be several
    public string Hands = "";
    public string Buttons = "";
    public bool Vest;
    public bool Belt;

    /// <summary>
    /// A Hat or Neck of "none" is a change, so an outfit that only removes the default is not
    /// default.
    /// </summary>
    public bool IsDefault { get { return Hat == "" && Neck == "" && Mouth == "" && Face.Count == 0 && Hands == "" && Buttons == "" && !Vest && !Belt; } }

    public Outfit Clone() { return Outfit.Parse(ToString()); }

    /// <summary>
    /// Slots are written in the fixed order h, n, m, f, a, b, v, t. For example, Hat "elfhat", Face
    /// {roundglasses, blush} and Vest give "h:elfhat|f:blush.roundglasses|v". Sorting Face makes
    /// equal sets produce equal strings. An all-empty outfit gives the empty string.
    /// </summary>
    public override string ToString() {
      var p = new List<string>();
      if (Hat != "") p.Add("h:" + Hat);
      if (Neck != "") p.Add("n:" + Neck);
      if (Mouth != "") p.Add("m:" + Mouth);
      if (Face.Count > 0) p.Add("f:" + string.Join(".", Face.OrderBy(x => x)));
      if (Hands != "") p.Add("a:" + Hands);
      if (Buttons != "") p.Add("b:" + Buttons);
      if (Vest) p.Add("v");
      if (Belt) p.Add("t");
      return string.Join("|", p);
    }

    /// <summary>Parse the saved string. Unknown parts are dropped — a newer build's look must not break an older one.</summary>
    public static Outfit Parse(string s) {
      var o = new Outfit();
      if (string.IsNullOrEmpty(s)) return o;
      // Only hat and neck accept "none". Every slot checks only that a name exists in Decor, not
      // that it belongs to that slot.
      bool Ok(string n) { return n == "none" || Decor.Get(n) != null; }
      foreach (var part in s.Split('|')) {
        if (part == "v") { o.Vest = true; continue; }
        if (part == "t") { o.Belt = true; continue; }
        int c = part.IndexOf(':');
        // c < 1 skips parts with no colon or an empty key, such as ":x", and the empty part left
        // by "||".
        if (c < 1) continue;
        // Only the first colon splits, so the value keeps any later colons and then fails the
        // Decor check.
        string k = part.Substring(0, c), v = part.Substring(c + 1);
        switch (k) {
          case "h": if (Ok(v)) o.Hat = v; break;
          case "n": if (Ok(v)) o.Neck = v; break;
          case "m": if (Decor.Get(v) != null) o.Mouth = v; break;
          // Each dotted name is checked on its own, so "f:beard.unknown" keeps beard. Duplicate
          // names collapse in the set.
          case "f": foreach (var x in v.Split('.')) if (Decor.Get(x) != null) o.Face.Add(x); break;
          case "a": if (Decor.Get(v) != null) o.Hands = v; break;
          case "b": if (Decor.Get(v) != null) o.Buttons = v; break;
        }
      }
      return o;
    }

    /// <summary>
    /// Yields Decor names in slot order, leaving out empty slots and a hat or neck of "none". The
    /// other slots are not checked for "none" because Parse never stores it there.
    /// </summary>
    public IEnumerable<string> Items() {
      if (Hat != "" && Hat != "none") yield return Hat;
      if (Neck != "" && Neck != "none") yield return Neck;
      if (Mouth != "") yield return Mouth;
      foreach (var x in Face) yield return x;
      // twigs are given along with any hands
      if (Hands != "") { yield return "arms"; if (Hands != "arms") yield return Hands; }
      if (Buttons != "") yield return Buttons;
      if (Vest) yield return "vest";
      if (Belt) yield return "belt";
    }
    /// <summary>
    /// True when any yielded name is pro. "none" and the added "arms" never count.
    /// </summary>
    public bool HasPro { get { return Items().Any(Decor.IsPro); } }

    /// <summary>Put it down again: what Pro once gave reverts to what the free dress gives.</summary>
    public void DropPro(Outfit before) {
      // Each single pro slot takes the earlier outfit's value, which can itself be pro. Pro face
      // entries have no earlier value to restore and are removed.
      if (Decor.IsPro(Hat)) Hat = before.Hat;
      if (Decor.IsPro(Neck)) Neck = before.Neck;
      if (Decor.IsPro(Mouth)) Mouth = before.Mouth;
      Face.RemoveWhere(Decor.IsPro);
      if (Decor.IsPro(Hands)) Hands = before.Hands;
      if (Decor.IsPro(Buttons)) Buttons = before.Buttons;
      // Vest and belt are cleared whenever the earlier outfit lacked them, even though Decor does
      // not mark them pro.
      if (Vest && !before.Vest) Vest = false;
      if (Belt && !before.Belt) Belt = false;
    }

    public static string SetLabel(string s) {
      switch (s) {
        case "classic": return Lang.T("Классика", "Classic");
        case "santa": return Lang.T("Дед Мороз", "Santa");
        case "queen": return Lang.T("Королева", "Snow queen");
        case "elf": return Lang.T("Эльф", "Elf");
        case "siberian": return Lang.T("Сибиряк", "Siberian");
        default: return Lang.T("Модник", "Dandy");
      }
    }
    public static string SetIcon(string s) {
      switch (s) { case "santa": return "santahat"; case "queen": return "icecrown"; case "elf": return "elfhat"; case "siberian": return "ushanka"; case "dandy": return "bowtie"; default: return null; }
    }
    /// <summary>
    /// Every name except "classic" counts as pro, unknown names included.
    /// </summary>
    public static bool SetPro(string s) { return s != "classic"; }

    /// <summary>
    /// "classic" and unknown names give an empty, default outfit. "none" marks an explicit removal,
    /// as in santa's Neck and dandy's Hat.
    /// </summary>
    public static Outfit OfSet(string s) {
      Outfit o = new Outfit();
      switch (s) {
        case "santa": o.Hat = "santahat"; o.Neck = "none"; o.Face.Add("beard"); o.Hands = "gift"; o.Vest = true; o.Belt = true; break;
        case "queen": o.Hat = "icecrown"; o.Neck = "beads"; o.Face.Add("blush"); o.Buttons = "ornbuttons"; break;
        case "elf": o.Hat = "elfhat"; o.Hands = "candycane"; break;
        case "siberian": o.Hat = "ushanka"; o.Neck = "snood"; o.Hands = "lantern"; break;
        case "dandy": o.Hat = "none"; o.Neck = "bowtie"; o.Face.Add("roundglasses"); o.Face.Add("moustache"); o.Hands = "cocoa"; break;
      }
      return o;
    }

  }
}
