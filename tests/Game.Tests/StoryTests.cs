/*
 * Tests how a Story parses Twine HTML, how it converts an EPUB into linked pages, and how a long
 * passage is cut into pages on screen. The Twine test parses markup straight into a Story. The
 * paging test hands a parsed Story to the story controller and turns one page. The EPUB test
 * writes a small archive into the data folder, reads it with the EPUB reader and converts the
 * result.
 */
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using OrbCreationExtensions;
using UEPub;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Story's Twine and EPUB conversion and paging.</summary>
    public class StoryTests : Scene
    {
        [Fact]
        public void TwineStoryReadsPassagesAndStoryData()
        {
            // StoryData holds the title, chapter and music as dollar-prefixed lines, and start
            // node 2 is the passage named Start.
            string html = "<tw-storydata name=\"tale\" startnode=\"2\" hidden><style role=\"stylesheet\"></style>" +
                "<tw-passagedata pid=\"1\" name=\"StoryData\" tags=\"\">$title Tom &amp; Jerry\n$chapter 3\n$music Music/x</tw-passagedata>" +
                "<tw-passagedata pid=\"2\" name=\"Start\" tags=\"a b\">Say &quot;hi&quot; [[Go-&gt;End]]</tw-passagedata>" +
                "<tw-passagedata pid=\"3\" name=\"End\" tags=\"\">Done [[Win->victory]] [[Lose->gameover]]</tw-passagedata></tw-storydata>";
            Story story = new Story();
            story.ParseTwine(SimpleXmlImporter.Import(html).GetHashtable("tw-storydata"), StoryType.SMALL);

            Assert.Equal("tale", story.Name);
            Assert.Equal(2, story.StartNode);
            Assert.Equal(3, story.Passages.Count);
            // The &amp; entity in the title is decoded to &.
            Assert.Equal("Tom & Jerry", story.data.title);
            Assert.Equal(3, story.data.chapter);
            Assert.Equal("Music/x", story.data.music);
            // There is no description line, so the default text is used.
            Assert.Equal("No description yet", story.data.description);
            Passage start = story.GetPassageByName("Start");
            Assert.Equal("Say \"hi\" [[Go->End]]", start.Text);
            Assert.Equal("a b", start.Tags);
            // Lookup by passage name is case-sensitive.
            Assert.Null(story.GetPassageByName("start"));
            // Only the link to victory counts; the link to gameover does not.
            Assert.Equal(1, story.GetTotalNrOfVictories());
        }

        [Fact]
        public void PageCutKeepsAOneLetterWordWithItsLine()
        {
            Start();
            // Every line begins with the one-letter word A, and sixty lines overflow the first
            // page. After one turn the line for gate 19 is shown whole.
            string lines = string.Concat(Enumerable.Range(1, 60).Select(n => "A crow guards gate " + n + ".\n"));
            Story story = new Story();
            story.ParseTwine(SimpleXmlImporter.Import("<tw-storydata name=\"crows\" startnode=\"2\" hidden><tw-passagedata pid=\"1\" name=\"StoryData\" tags=\"\">$title Crows</tw-passagedata>" +
                "<tw-passagedata pid=\"2\" name=\"Start\" tags=\"\">" + lines + "[[End->victory]]</tw-passagedata></tw-storydata>").GetHashtable("tw-storydata"), StoryType.SMALL);
            StoryController.instance.BeginStory(story);
            Wait(2);
            TurnPage();
            Shows("Text: A crow guards gate 19.");
        }

        static string Chapter(string body)
        {
            // Wraps a body in a minimal XHTML chapter with a title and an empty style.
            return "<?xml version=\"1.0\"?><html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title>t</title><style>p {}</style></head><body>" + body + "</body></html>";
        }

        [Fact]
        public void EpubBecomesPagesLinkedToTheEnd()
        {
            // Each paragraph joins 20 copies of one sentence with spaces, and ten such paragraphs
            // make a chapter long enough to need several pages.
            string paragraph = "<p class=\"block_3\">" + string.Join(" ", Enumerable.Repeat("The lamp burns &amp; the sea is calm.", 20)) + "</p>";
            string longChapter = Chapter("<h1>One</h1><img src=\"../images/Lamp.png\"/>" + string.Concat(Enumerable.Repeat(paragraph, 10)) + "<p class=\"block_18\">Aside</p>");
            // The archive is written as Epubbook.epub, while the reader below is given book.epub.
            using (ZipArchive zip = ZipFile.Open(Application.persistentDataPath + "/Epubbook.epub", ZipArchiveMode.Create))
            {
                void Add(string name, byte[] bytes) { using (Stream s = zip.CreateEntry(name).Open()) s.Write(bytes, 0, bytes.Length); }
                Add("META-INF/container.xml", Encoding.UTF8.GetBytes("<container><rootfiles><rootfile full-path=\"OPS/book.opf\"/></rootfiles></container>"));
                // The manifest lists b before a, but the spine orders a then b. The passages
                // follow the spine.
                Add("OPS/book.opf", Encoding.UTF8.GetBytes("<package xmlns=\"http://www.idpf.org/2007/opf\"><metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\">" +
                    "<dc:title>Lamps</dc:title><dc:creator>Ida</dc:creator><dc:date>2020-02-03</dc:date></metadata><manifest>" +
                    "<item id=\"b\" href=\"text/b.xhtml\" media-type=\"application/xhtml+xml\"/><item id=\"a\" href=\"text/a.xhtml\" media-type=\"application/xhtml+xml\"/>" +
                    "<item id=\"i\" href=\"images/Lamp.png\" media-type=\"image/png\"/></manifest><spine><itemref idref=\"a\"/><itemref idref=\"b\"/></spine></package>"));
                Add("OPS/text/a.xhtml", Encoding.UTF8.GetBytes(longChapter));
                Add("OPS/text/b.xhtml", Encoding.UTF8.GetBytes(Chapter("<p class=\"block_3\">The end.</p>")));
                Add("OPS/images/Lamp.png", new byte[] { 1, 2, 3 });
            }

            UEPubReader reader = new UEPubReader("book.epub");
            Assert.Equal("Lamps", reader.metadata.title);
            Assert.Equal(2020, reader.metadata.date.Year);
            // Texture keys are lower-cased paths relative to the package's OPS folder.
            Assert.Equal(new byte[] { 1, 2, 3 }, reader.textures["images/lamp.png"]);

            Story story = new Story();
            story.ConvertEpub2Twine(reader, "book");
            Assert.Equal(StoryType.EPUB, story.Type);
            Assert.Equal("Ida", story.data.author);
            // The cover path is EpubHeaders/ followed by the name passed to the conversion.
            Assert.Equal("EpubHeaders/book", story.data.coverImage);

            // The first chapter (over 7000 characters) is cut into pages of at most 3000; page
            // numbers run on into the second chapter, whose only page ends the book.
            int pages = story.Passages.Count;
            Assert.Equal(4, pages);
            for (int i = 0; i < pages - 1; i++)
            {
                Assert.Equal("page" + (i + 1), story.Passages[i].Name);
                Assert.Equal(i + 1, story.Passages[i].PID);
                Assert.EndsWith("[[autolink->page" + (i + 2) + "]]", story.Passages[i].Text);
                // No page's text exceeds 3001 characters plus its autolink.
                Assert.True(story.Passages[i].Text.Length <= 3001 + "[[autolink->page2]]".Length);
            }
            // The h1 becomes a break with size +24 in the heading font, the img becomes an image
            // tag, and &amp; decodes to &.
            Assert.StartsWith("[break](size:+24)[(font:\"GarogierSDF\")[One]][image images/Lamp.png]\nThe lamp burns & the sea", story.Passages[0].Text);
            // The block_18 paragraph turns into heading-font text wrapped in double apostrophes on
            // the last page of chapter one.
            Assert.Contains("''(font:\"GarogierSDF\")[Aside]''", story.Passages[pages - 2].Text);
            // The last page links to victory through Complete instead of an autolink.
            Assert.Equal("The end.[[Complete->victory]]", story.Passages[pages - 1].Text);
        }
    }
}
