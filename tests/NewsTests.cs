/*
 * Exercises the changelog feed from load to display. Each test registers a canned reply for the
 * changelog path on the rig's fake network, loads it through ChangelogFeed, and hands the parsed
 * entries to the Home card or the Novidades screen before checking what they show. The last test
 * feeds malformed documents and statuses and expects each one to end in an IOException. It then
 * checks the order and defaults of a valid feed. Every test owns one Rig and disposes it at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DaldaRia.Tests
{
    // D: the news feed on Home and in Novidades, and the rules ChangelogFeed holds it to.
    public class NewsTests
    {
        /// <summary>
        /// The reply is registered before the synchronous load. The loops below rely on a later
        /// registration for the same path answering in place of the earlier one. The true argument
        /// to Address is what lets the loopback manifest through, since false throws in the rules
        /// test.
        /// </summary>
        static List<ChangelogEntry> Feed(Rig rig, string json, int status = 200)
        {
            rig.Net.On("GET /channels/changelog.json", json, status);
            return Rig.Wait(ChangelogFeed.Load(ChangelogFeed.Address(rig.Manifest, true), CancellationToken.None));
        }

        /// <summary>
        /// Builds one entry in single-quoted JSON, the form every feed here uses. Items are
        /// numbered from 1, so Entry(d, "Nova", 2) yields 'Mudança 1 de Nova' and 'Mudança 2 de
        /// Nova'.
        /// </summary>
        static string Entry(string date, string title, int items)
        {
            return "{'date':'" + date + "','title':'" + title + "','items':[" + string.Join(",", Enumerable.Range(1, items).Select(i => "'Mudança " + i + " de " + title + "'")) + "]}";
        }

        [Fact]
        public void D1_HomeCardShowsTheNewestEntryOrNone()
        {
            using (var rig = new Rig())
            {
                var window = rig.Open();
                var home = Rig.Find<HomeView>(window);
                var card = rig.Card("Última novidade");
                // The newer entry is written second, so the card showing "Nova" proves the feed is
                // ordered by date and not by document order. The ISO date is expected back day
                // first with slashes.
                home.ShowNews(Feed(rig, "{'schema':1,'entries':[" + Entry("2025-01-10", "Antiga", 1) + "," + Entry("2025-02-03", "Nova", 2) + "]}"));
                Assert.Equal("Nova", card.Shown);
                Assert.Equal("03/02/2025", card.Meta);
                Assert.Equal("DaldaRia/1", rig.Net.Calls.Last().Headers["User-Agent"]);
                Assert.True(home.HasNews);

                // Both 404 and 403 must give the empty-state text, not an error. By contrast, 500
                // and 301 throw in the rules test.
                foreach (int status in new[] { 404, 403 })
                {
                    home.ShowNews(Feed(rig, "{}", status));
                    Assert.Equal("Nenhuma novidade por enquanto", card.Shown);
                }
                // NewsFailed is the path for a load that threw, and it replaces the empty-state
                // text with the error text.
                home.NewsFailed();
                Assert.Equal("Não foi possível carregar as novidades.", card.Shown);
            }
        }

        [Fact]
        public void D2_NovidadesListsTheEntriesAndFollowsTheIndex()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red");
                var screen = Rig.Find<ChangelogScreen>(window);
                // Entries are written newest first with twenty items each. The count label counts
                // entries, so sixty items still read "3 atualizações".
                screen.ShowEntries(Feed(rig, "{'schema':1,'entries':[" + Entry("2025-03-01", "Terceira", 20) + "," + Entry("2025-02-01", "Segunda", 20) + "," + Entry("2025-01-01", "Primeira", 20) + "]}"));
                Rig.Click(Rig.Find<SideButton>(window, button => button.Area == Area.Novidades));
                Assert.True(screen.Visible);
                Assert.Equal("3 atualizações", Rig.Get(screen, "count"));

                var nav = Rig.Find<ChangelogNav>(screen);
                // rows holds one hit rectangle per index entry. A click four pixels inside the
                // second rectangle picks entry 1.
                var row = ((List<System.Drawing.Rectangle>)Rig.Get(nav, "rows"))[1];
                Rig.Call(nav, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, row.X + 4, row.Y + 4, 0));
                // The articles glide to the entry and hand the highlight back to the index.
                Rig.Pump(() => (int)Rig.Get(nav, "active") == 1);
            }
        }

        [Fact]
        public void D3_RetryOnAFailedFeedLoadsAgain()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red");
                var screen = Rig.Find<ChangelogScreen>(window);
                screen.ShowFailed();
                Rig.Find<HomeView>(window).NewsFailed();
                window.ShowArea(Area.Novidades);
                // The window's feed address is https-only; with its work cancelled the reload
                // starts and shows, but sends nothing.
                ((CancellationTokenSource)Rig.Get(window, "cancellation")).Cancel();
                Rig.Click(Rig.Named(screen, "Tentar de novo"));
                // Retry moves the screen to Loading and the Home card to its loading text at once,
                // and hides the retry button before any reply.
                Assert.Equal(LoadState.Loading, Rig.Get(screen, "state"));
                Assert.Equal("Carregando novidades...", rig.Card("Última novidade").Shown);
                Assert.False(Rig.Find<OutlineButton>(screen).Visible);
            }
        }

        [Fact]
        public void ChangelogFeed_RefusesEveryBrokenRule()
        {
            // ok holds just the two required fields. Each document below breaks one rule: a wrong
            // schema, missing entries, 51 entries, a null entry, an unpadded or impossible date, a
            // blank, 81-character or control-character title, 21 items, a 301-character or
            // tab-bearing item, or a tag that is too short, holds a digit, is lowercase, starts
            // with a space or runs to 15 characters.
            string ok = "'date':'2025-01-10','title':'Título'";
            var broken = new[]
            {
                "{'schema':2,'entries':[]}",
                "{'schema':1}",
                "{'schema':1,'entries':[" + string.Join(",", Enumerable.Repeat("{" + ok + "}", 51)) + "]}",
                "{'schema':1,'entries':[null]}",
                "{'schema':1,'entries':[{'date':'2025-1-10','title':'T'}]}",
                "{'schema':1,'entries':[{'date':'2025-02-30','title':'T'}]}",
                "{'schema':1,'entries':[{'date':'2025-01-10','title':'  '}]}",
                "{'schema':1,'entries':[{'date':'2025-01-10','title':'" + new string('t', 81) + "'}]}",
                "{'schema':1,'entries':[{'date':'2025-01-10','title':'T\\u0085'}]}",
                "{'schema':1,'entries':[{" + ok + ",'items':[" + string.Join(",", Enumerable.Repeat("'i'", 21)) + "]}]}",
                "{'schema':1,'entries':[{" + ok + ",'items':['" + new string('i', 301) + "']}]}",
                "{'schema':1,'entries':[{" + ok + ",'items':['a\\tb']}]}",
                "{'schema':1,'entries':[{" + ok + ",'tag':'N'}]}",
                "{'schema':1,'entries':[{" + ok + ",'tag':'NOVO1'}]}",
                "{'schema':1,'entries':[{" + ok + ",'tag':'novo'}]}",
                "{'schema':1,'entries':[{" + ok + ",'tag':' NOVO'}]}",
                "{'schema':1,'entries':[{" + ok + ",'tag':'" + new string('N', 15) + "'}]}",
            };
            using (var rig = new Rig())
            {
                foreach (string json in broken)
                    Assert.True(Record.Exception(() => Feed(rig, json)) is IOException, json.Substring(0, Math.Min(json.Length, 90)));
                foreach (int status in new[] { 500, 301 })
                    Assert.True(Record.Exception(() => Feed(rig, "{'schema':1,'entries':[]}", status)) is IOException, status.ToString());
                // A 300-character item passes the item limit, so this case fails only on size: the
                // padding pushes the body past 256 KiB.
                Assert.True(Record.Exception(() => Feed(rig, "{'schema':1,'entries':[{" + ok + ",'items':['" + new string('i', 300) + "']}]," + "'pad':'" + new string(' ', 256 * 1024) + "'}")) is IOException);
                // A registration that takes a function builds its reply per call. Here the raw
                // bytes spliced into the title keep the body from being read as text, and the next
                // check accepts any exception.
                rig.Net.On("GET /channels/changelog.json", call => new Reply { Body = Encoding.UTF8.GetBytes("{\"schema\":1,\"entries\":[{\"date\":\"2025-01-10\",\"title\":\"T").Concat(new byte[] { 0xFF }).Concat(Encoding.UTF8.GetBytes("\"}]}")).ToArray() });
                Assert.NotNull(Record.Exception(() => Rig.Wait(ChangelogFeed.Load(ChangelogFeed.Address(rig.Manifest, true), CancellationToken.None))));
                Assert.Throws<IOException>(() => ChangelogFeed.Address(rig.Manifest, false));
                Assert.Throws<IOException>(() => ChangelogFeed.Address(rig.Manifest.Replace("127.0.0.1", "localhost"), true));

                // In a valid feed, entries come back newest first and the two sharing a date keep
                // document order, A before C. A missing tag defaults to UPDATE, and null items
                // become an empty list.
                var entries = Feed(rig, "{'schema':1,'entries':[{'date':'2025-01-10','title':'A'},{'date':'2025-03-01','title':'B','tag':'NOVIDADE É'},{'date':'2025-01-10','title':'C','items':null}]}");
                Assert.Equal(new[] { "B", "A", "C" }, entries.Select(entry => entry.title));
                Assert.Equal(new[] { "NOVIDADE É", "UPDATE", "UPDATE" }, entries.Select(entry => entry.tag));
                Assert.Empty(entries[2].items);
            }
        }
    }
}
