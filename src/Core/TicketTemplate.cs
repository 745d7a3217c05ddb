/*
 * Renders a receipt from a text template and prints it. Print takes the template from settings or
 * the built-in default, removes or unwraps the conditional blocks, replaces placeholders with
 * settings and TicketCtx values, then Emit walks the result line by line. Each line is either a
 * whole-line directive (basket, logo, payment or fiscal list, separator, feed, cut, QR, two
 * columns) or free text whose <c>, <r> and <b> tags set alignment and bold before they are
 * stripped. Every emit helper takes both an EscPos builder and a StringBuilder and writes to
 * whichever is non-null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using GalviNix.Legacy.Data;
using GalviNix.Legacy.Peripherals;
using GalviNix.Legacy.Printing;

namespace GalviNix.Legacy.Core {
    public class TicketItem { public string Name; public decimal Qty, UnitPrice, LineTotal; }
    public class TicketCtx {
        public List<TicketItem> Basket = new List<TicketItem>();
        public decimal Total; public DateTime When;
        public string CashierCode, TicketNumber, ClientName, PaymentMedia, QrUrl;
        public int LoyaltyBefore, LoyaltyAfter;
        public List<string> PaymentInfo = new List<string>(), FiscalInfo = new List<string>();
    }

    /// <summary>
    /// Templating ticket fac-simile : balises simples `%nom%`, conditionnelles `%if_X%...%end_X%`,
    /// séparateurs `%X-separator%` (X = caractère répété),
    /// balises `<two left="..." right="..."/>`, `<hr/>`, `<feed/>`, `<cut/>`, `<qr data="..."/>`.
    /// Le résultat est un flux d'octets ESC/POS, ou du texte pour une imprimante OPOS.
    /// </summary>
    public static class TicketTemplate {
        /// <summary>
        /// Column count used for separators, two-column padding and text alignment in both outputs.
        /// </summary>
        const int WIDTH = 42;

        const string DEFAULT_TEMPLATE =
@"%logo%
<c><b>%name%</b></c>
<c>%address% %nbr%</c>
<c>%postal_code% %city%</c>
<c>Tel : %tel%</c>
<c>VAT : %vat%</c>
<feed/>
<two left=""C-%cashier_nb% P-%pos_number% T-%ticket_number%"" right=""%DD/MM/YYYY% %HH:MM%""/>
%*-separator%
%basket_section%
<two left=""<b>TOTAL</b>"" right=""<b>%total%</b>""/>
%*-separator%
%if_card_member_present%
<c>Client : %client_name%</c>
<c>Points : %nb_fid_client_before% -> %nb_fid_client_after%</c>
%*-separator%
%end_card_member_present%
%payement_information%
%fiscal_information%
<c>%date_time_of_payement%</c>
%*-separator%
%if_qr%
<qr data=""%qr_url%""/>
<c>Ticket en ligne — scannez le QR</c>
%end_qr%
<c><i>Merci de votre visite !</i></c>
<feed/><feed/>
<cut/>";

        public static void Print(TicketCtx ctx) {
            // Only "opos" selects text output. Any other value, including a missing setting, takes
            // the ESC/POS path.
            string type = Db.GetSetting("printer.type") ?? "none";
            string tpl = Db.GetSetting("ticket.template");
            if (string.IsNullOrEmpty(tpl)) tpl = DEFAULT_TEMPLATE;
            tpl = ExpandConditionals(tpl, ctx);
            // %logo%, %basket_section%, the list placeholders and %*-separator% are absent from
            // the substitution map, so they survive to Emit as line directives.
            tpl = SubstituteVars(tpl, ctx);
            if (type == "opos") {
                var sb = new StringBuilder();
                Emit(tpl, ctx, null, sb);
                Opos.PrintReceipt(Db.GetSetting("opos.POSPrinter.device") ?? "", sb.ToString());
            } else {
                var esc = new EscPos(858);
                Emit(tpl, ctx, esc, null);
                ReceiptPrinter.PrintRaw(esc.ToBytes());
            }
        }

        static void Emit(string tpl, TicketCtx ctx, EscPos e, StringBuilder sb) {
            string flat = tpl.Replace("\r\n", "\n");
            foreach (string raw in flat.Split('\n')) {
                // line keeps its leading spaces and is what the tag patterns, anchored with ^, are
                // matched against, so tag directives must start the line. t is fully trimmed and
                // used for the % directives. Blank lines are dropped, so vertical space needs
                // <feed/>.
                string line = raw.TrimEnd();
                string t = line.Trim();
                if (t.Length == 0) continue;
                if (t == "%basket_section%" || t == "%basket%") {
                    foreach (var it in ctx.Basket) EmitBasket(it, e, sb);
                    continue;
                }
                if (t == "%logo%") {
                    if (e != null) {
                        // The logo goes only to ESC/POS output. It is disposed after sending, even
                        // if sending throws.
                        Image logo = LoadLogo();
                        if (logo != null) { try { e.AlignCenter().Image(logo, LogoWidth()).AlignLeft().Feed(1); } finally { logo.Dispose(); } }
                    }
                    continue;
                }
                if (t == "%payement_information%") { foreach (string s in ctx.PaymentInfo) EmitText(e, sb, 'C', false, s); continue; }
                if (t == "%fiscal_information%") { foreach (string s in ctx.FiscalInfo) EmitText(e, sb, 'C', false, s); continue; }
                // Any single character can repeat, so %*-separator% gives 42 asterisks.
                var m1 = Regex.Match(t, @"^%(.)-separator%$");
                if (m1.Success) { EmitSep(e, sb, m1.Groups[1].Value[0]); continue; }
                if (Regex.IsMatch(line, @"^<hr\s*/?>$", RegexOptions.IgnoreCase)) { EmitSep(e, sb, '-'); continue; }
                if (Regex.IsMatch(line, @"^<feed\s*/?>$", RegexOptions.IgnoreCase)) { if (e != null) e.Feed(1); else sb.AppendLine(); continue; }
                if (Regex.IsMatch(line, @"^<cut\s*/?>$", RegexOptions.IgnoreCase)) { if (e != null) e.Cut(); continue; }
                // Data must be non-empty. With an empty qr_url the tag fails here, falls through
                // to text, is stripped to nothing and is not printed.
                var mq = Regex.Match(line, @"^<qr\s+data=""([^""]+)""\s*/?>", RegexOptions.IgnoreCase);
                if (mq.Success) { EmitQr(e, sb, mq.Groups[1].Value); continue; }
                // Attribute values may hold tags but no quotes. The row is bold if either side
                // contains <b>.
                var mt = Regex.Match(line, @"^<two\s+left=""([^""]*)""\s+right=""([^""]*)""\s*/?>", RegexOptions.IgnoreCase);
                if (mt.Success) {
                    EmitTwo(e, sb, StripTags(mt.Groups[1].Value), StripTags(mt.Groups[2].Value),
                        IsBold(mt.Groups[1].Value) || IsBold(mt.Groups[2].Value));
                    continue;
                }
                char align = 'L'; bool bold = false;
                // <c> or <center> anywhere in the line wins over <r> or <right>; otherwise the
                // text is left-aligned.
                if (Regex.IsMatch(line, @"<c>", RegexOptions.IgnoreCase) || Regex.IsMatch(line, @"<center>", RegexOptions.IgnoreCase)) align = 'C';
                else if (Regex.IsMatch(line, @"<r>", RegexOptions.IgnoreCase) || Regex.IsMatch(line, @"<right>", RegexOptions.IgnoreCase)) align = 'R';
                if (IsBold(line)) bold = true;
                string txt = StripTags(line);
                // ne pas envoyer une ligne vide à l'imprimante
                if (txt.Trim().Length > 0) EmitText(e, sb, align, bold, txt);
            }
        }

        static void EmitBasket(TicketItem it, EscPos e, StringBuilder sb) {
            EmitTwo(e, sb, it.Name, Money(it.LineTotal), false);
            // The quantity line appears for more than one unit or for a fraction between 0 and 1.
            // Quantity 1, 0 or a negative quantity prints only the name row. Example: 0.5 at 12.00
            // gives "  0.5 x 12,00 EUR".
            if (it.Qty > 1 || (it.Qty > 0 && it.Qty < 1))
                EmitText(e, sb, 'L', false, "  " + it.Qty.ToString("0.##", CultureInfo.InvariantCulture) + " x " + Money(it.UnitPrice));
        }

        static void EmitText(EscPos e, StringBuilder sb, char align, bool bold, string s) {
            if (e != null) {
                if (align == 'C') e.AlignCenter(); else if (align == 'R') e.AlignRight(); else e.AlignLeft();
                if (bold) e.Bold(true);
                e.Line(s);
                if (bold) e.Bold(false);
                // Alignment is reset to left after each line, so the next command starts from a
                // known state.
                e.AlignLeft();
            } else sb.AppendLine(Align(s, align));
        }

        static void EmitTwo(EscPos e, StringBuilder sb, string l, string r, bool bold) {
            if (e != null) {
                if (bold) e.Bold(true);
                e.TwoCols(l, r, WIDTH);
                if (bold) e.Bold(false);
            } else {
                // Example: "TOTAL" (5) and "12,50 EUR" (9) give 28 spaces. When the two sides
                // together exceed the width, one space remains and the line runs past 42.
                int pad = WIDTH - l.Length - r.Length;
                if (pad < 1) pad = 1;
                sb.AppendLine(l + new string(' ', pad) + r);
            }
        }

        static void EmitSep(EscPos e, StringBuilder sb, char ch) {
            string line = new string(ch, WIDTH);
            if (e != null) { e.AlignLeft().Line(line); }
            else sb.AppendLine(line);
        }

        static void EmitQr(EscPos e, StringBuilder sb, string data) {
            if (string.IsNullOrEmpty(data)) return;
            if (e != null) { e.AlignCenter().QrCode(data, 6).AlignLeft(); }
            else sb.AppendLine("Ticket : " + data);
        }

        // --- substitution -------------------------------------------------

        static string ExpandConditionals(string tpl, TicketCtx ctx) {
            // A lazy match with Singleline, so a block may span lines and ends at the first end
            // marker. An empty ClientName or QrUrl removes the whole block; otherwise only the
            // markers are removed.
            tpl = Regex.Replace(tpl, @"%if_card_member_present%(.*?)%end_card_member_present%",
                m => string.IsNullOrEmpty(ctx.ClientName) ? "" : m.Groups[1].Value, RegexOptions.Singleline);
            tpl = Regex.Replace(tpl, @"%if_qr%(.*?)%end_qr%",
                m => string.IsNullOrEmpty(ctx.QrUrl) ? "" : m.Groups[1].Value, RegexOptions.Singleline);
            return tpl;
        }

        static string SubstituteVars(string tpl, TicketCtx ctx) {
            string d = ctx.When.ToString("dd/MM/yyyy");
            string t = ctx.When.ToString("HH:mm");
            string total = Money(ctx.Total);
            // The register number falls back to the device-name setting, then to "?".
            string posNo = Set("register_number");
            if (posNo == "") posNo = Set("galvinix-device-name");
            if (posNo == "") posNo = "?";
            var map = new Dictionary<string, string> {
                {"%name%", Pick("cloud.company_name","cloud.business_name","restaurant_name")},
                {"%address%", Pick("cloud.address","restaurant_address","company.address")},
                {"%nbr%", Pick("cloud.street_number","company.street_number")},
                {"%postal_code%", Pick("cloud.postal_code","cloud.zip","company.postal_code")},
                {"%city%", Pick("cloud.city","restaurant_city","company.city")},
                {"%tel%", Pick("cloud.phone","restaurant_phone","company.phone")},
                {"%vat%", Pick("company.vat_number","cloud.vat_number","cloud.vat")},
                {"%tva%", Pick("company.vat_number","cloud.vat_number","cloud.vat")},
                {"%cashier_nb%", ctx.CashierCode ?? "?"},
                {"%cashier_number%", ctx.CashierCode ?? "?"},
                {"%pos_number%", posNo},
                {"%ticket_number%", ctx.TicketNumber ?? "----"},
                {"%nb_ticket%", ctx.TicketNumber ?? "----"},
                {"%total%", total},
                {"%basket_total%", total},
                {"%date_time_of_payement%", d + " " + t},
                {"%DD/MM/YYYY%", d}, {"%HH:MM%", t}, {"%HH:SS%", t},
                {"%client_name%", ctx.ClientName ?? ""},
                {"%nb_fid_client_before%", ctx.LoyaltyBefore.ToString()},
                {"%nb_fid_client_after%", ctx.LoyaltyAfter.ToString()},
                {"%payement_media%", ctx.PaymentMedia ?? ""},
                {"%qr_url%", ctx.QrUrl ?? ""}
            };
            // Plain text replacement, so an unknown placeholder stays and is printed literally.
            foreach (var kv in map) tpl = tpl.Replace(kv.Key, kv.Value);
            return tpl;
        }

        static Image LoadLogo() {
            try {
                string b64 = Db.GetSetting("company.logo_base64");
                if (string.IsNullOrEmpty(b64)) return null;
                // A data-URI prefix up to the first comma is removed. Bad base64 or bad image data
                // yields null, and the ticket prints without a logo.
                int comma = b64.IndexOf(','); // data-URI : on ne garde que la base64
                if (b64.StartsWith("data:") && comma > 0) b64 = b64.Substring(comma + 1);
                byte[] bytes = Convert.FromBase64String(b64.Trim());
                return Image.FromStream(new MemoryStream(bytes));
            } catch { return null; }
        }
        static int LogoWidth() {
            string s = Db.GetSetting("printer.logo_width"); int n;
            // An unparsable width or one outside 64–1024 falls back to 384; for example, "2000"
            // gives 384.
            return (!string.IsNullOrEmpty(s) && int.TryParse(s, out n) && n >= 64 && n <= 1024) ? n : 384;
        }

        static string Set(string k) { return Db.GetSetting(k) ?? ""; }
        static string Pick(params string[] keys) {
            // Returns the first non-empty setting among the keys, in order, or an empty string.
            foreach (string k in keys) { string v = Db.GetSetting(k); if (!string.IsNullOrEmpty(v)) return v; }
            return "";
        }
        /// <summary>
        /// Example: 1234.5 gives "1234,50 EUR", with two decimals, a comma separator and no
        /// grouping.
        /// </summary>
        public static string Money(decimal n) { return n.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',') + " EUR"; }

        static bool IsBold(string s) { return Regex.IsMatch(s ?? "", @"<b>", RegexOptions.IgnoreCase); }
        /// <summary>
        /// Removes every &lt;...&gt; run and then trims, so
        /// "&lt;c&gt;&lt;b&gt;Shop&lt;/b&gt;&lt;/c&gt;" gives "Shop".
        /// </summary>
        static string StripTags(string s) { return Regex.Replace(s ?? "", "<[^>]+>", "").Trim(); }
        static string Align(string s, char a) {
            if (s.Length >= WIDTH) return s;
            int pad = WIDTH - s.Length;
            // Centering pads only on the left with half the slack, rounded down, so a 10-character
            // line gets 16 spaces.
            if (a == 'C') return new string(' ', pad / 2) + s;
            if (a == 'R') return new string(' ', pad) + s;
            return s;
        }
    }
}
