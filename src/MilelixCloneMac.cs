using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;

namespace PrilaVia
{
    internal sealed class MacCard
    {
        internal bool Up;
        internal string MacText { get { return MilelixCloneMac.MacText(Mac); } }
        internal string Name = "";
        internal string Id = "";
        internal string Description = "";
        internal byte[] Mac = new byte[0];
    }

    // A reading of the adapter/driver state. Built once per action so the assessment that decides
    // the UI and the action that may change something can never read different facts.
    internal sealed class CloneMacState
    {
        internal MacCard Card;
        internal string Id;                   // derived from the card's current MAC
        internal string Override;             // normalized 12 hex digits, or null
        internal string VmModel;
        internal bool Applies { get { return Card != null; } }
    }

    internal sealed class CloneMacFix
    {
        internal bool Done;
        internal string OldMac, NewMac, NewId, Backup, Error;
    }

    internal static class MilelixCloneMac
    {
        internal const string Stage = "آدرس دستی کارت شبکه (شناسهٔ تکراری در ویندوز کلون‌شده)";
        internal const string VmStage = "رایانهٔ مجازی و شناسهٔ dalmeza‌دسک";

        // The dashed form, two hex digits per byte.
        internal static string MacText(byte[] mac)
        {
            if (mac == null || mac.Length == 0) return "";
            return string.Join("-", mac.Select(
                b => b.ToString("X2", CultureInfo.InvariantCulture)).ToArray());
        }

        // The app's ID recipe: the last four MAC bytes with the top three bits cleared.
        internal static string IdFor(byte[] mac)
        {
            if (mac == null || mac.Length < 6) return null;
            uint id = 0;
            // Packs bytes 2..5 big-endian into a uint; with four bytes it cannot overflow.
            // Example: 00-11-22-33-44-55 gives 0x22334455, which masks to 0x02334455 = 36914261.
            for (int i = 2; i < 6; i++) id = (id << 8) | mac[i];
            return (id & 0x1fffffff).ToString(CultureInfo.InvariantCulture);
        }

        // The card that identifies this machine: prefer a real adapter with a real MAC.
        internal static MacCard IdCard(IEnumerable<MacCard> cards)
        {
            // Skips all-zero and non-6-byte addresses (tunnel or loopback entries); null or empty
            // input yields null.
            return (cards ?? Enumerable.Empty<MacCard>()).FirstOrDefault(
                c => c.Mac != null && c.Mac.Length == 6 && c.Mac.Any(b => b != 0));
        }

        // Exactly 12 hex digits after stripping separators; anything else is "not our business".
        internal static string CleanOverride(string value)
        {
            // Accepts "00:11:22:33:44:55", "00-11-..." or spaced forms; an empty or null registry
            // value returns null, meaning no override.
            string text = System.Text.RegularExpressions.Regex.Replace(value ?? "", "[-:\\s]", "").ToUpperInvariant();
            return System.Text.RegularExpressions.Regex.IsMatch(text, "\\A[0-9A-F]{12}\\z") ? text : null;
        }

        internal static bool VirtualText(string text)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(text ?? "",
                "vmware|virtualbox|virtual machine|kvm|qemu|xen|hyper-v|parallels|bochs|proxmox",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        internal static CloneMacState Assess(ICloneMacOps ops)
        {
            CloneMacState state = new CloneMacState();
            List<MacCard> cards;
            // A failure to list cards leaves Card null, so Applies is false rather than the
            // assessment throwing.
            try { cards = ops.Cards(); }
            catch (Exception ex) { ops.Log("Clone MAC: cards: " + ex.Message); return state; }
            state.Card = IdCard(cards);
            if (state.Card == null) return state;
            state.Id = IdFor(state.Card.Mac);
            // A registry read failure only leaves Override null, which later makes Fix refuse to
            // act.
            try { state.Override = CleanOverride(ops.Override(state.Card)); }
            catch (Exception ex) { ops.Log("Clone MAC: registry: " + ex.Message); }
            // The VM model is informational only, so any failure here is ignored silently.
            try { state.VmModel = ops.VirtualModel(); } catch { }
            ops.Log("Clone MAC: card=" + state.Card.Name + " (" + state.Card.Description + "); mac=" + state.Card.MacText
                + "; id=" + state.Id + "; override=" + (state.Override ?? "-") + "; vm=" + (state.VmModel ?? "-"));
            return state;
        }

        // The only action that changes system state: it removes the MAC override, restarts the card
        // and waits for the card to come back with a new address.
        internal static CloneMacFix Fix(ICloneMacOps ops, CloneMacState state, string backupFolder)
        {
            CloneMacFix r = new CloneMacFix();
            // Refuses unless the assessment saw an override; Fix acts only on the state it is
            // given, never re-reading it.
            if (state == null || state.Card == null || state.Override == null)
            {
                r.Error = "آدرس دستی‌ای روی کارت شبکه نیست."; return r;
            }
            r.OldMac = state.Card.MacText;
            // Removal failing returns before any restart, so the card is not bounced without a
            // change.
            try { r.Backup = ops.RemoveOverride(state.Card, backupFolder); }
            catch (Exception ex) { r.Error = "برداشتن آدرس دستی ممکن نشد: " + ex.GetBaseException().Message; return r; }
            ops.Log("Clone MAC: NetworkAddress removed from " + state.Card.Name + "; backup " + r.Backup);

            bool restarted = ops.Restart(state.Card);
            // A failed restart is not fatal; the card may still reappear with its burned-in
            // address.
            if (!restarted) ops.Log("Clone MAC: restart command did not succeed; waiting for the card anyway");

            // Polls up to 20 times at 1.5 s, about 30 s in all, before giving up.
            for (int tries = 0; tries < 20; tries++)
            {
                ops.Wait(1500);
                MacCard card = null;
                // Matches by adapter Id, not name, so a rename during restart does not lose the
                // card; enumeration errors just count as a miss.
                try { card = ops.Cards().FirstOrDefault(c => string.Equals(c.Id, state.Card.Id, StringComparison.OrdinalIgnoreCase)); }
                catch { }
                if (card == null || card.Mac == null || card.Mac.Length != 6) continue;
                if (!card.Mac.Any(b => b != 0)) continue;
                // An unchanged MAC means the override is still in effect or the card has not reset
                // yet, so keep waiting.
                if (card.MacText == r.OldMac) continue;
                r.NewMac = card.MacText;
                // The new ID is taken from whichever card IdCard now prefers, which may not be
                // this one; if that lookup throws, this card's MAC is used.
                try { r.NewId = IdFor(IdCard(ops.Cards()).Mac); } catch { r.NewId = IdFor(card.Mac); }
                r.Done = true;
                ops.Log("Clone MAC: card back with " + r.NewMac + "; the app will derive ID " + r.NewId);
                return r;
            }
            r.Error = "کارت شبکه پس از برداشتن آدرس دستی، آدرس تازه‌ای نشان نداد. رایانه را یک بار Restart کنید و دوباره همین دکمه را بزنید.";
            return r;
        }
    }
}
