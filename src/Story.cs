/*
 * Builds a story's passage list either from a parsed Twine object or from EPUB chapters, and reads
 * its links and metadata. ParseTwine turns each passage entry into a Passage and hands the one
 * named "storydata" to StoryData.ParsePassageData. ConvertEpub2Twine strips chapter HTML into
 * passage markup and splits it into numbered pages chained by autolinks, with the final page
 * linking to "victory". PassageLink splits one bracketed link into target, shown text and an
 * optional requirement that is checked against a variable table. The victory and game-over
 * counters reparse every passage's links on each call.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using OrbCreationExtensions;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using UEPub;

[Serializable]
public class PassageLink {
    string name;
    string text;
    string requirement;

    /// <summary>
    /// Expects the link to start with "[[" and contain "]]". For "[[Go-&gt;room2]]" the match is at
    /// 4, so startPos is 6, endPos is 11, name is "room2" and text is Substring(2, 2), "Go";
    /// "[[Go|room2]]" gives the same, and "[[room2]]" uses "room2" for both.
    /// </summary>
    public PassageLink(string link) {
        //Check if it links somewhere else
        Match linkMatch = Regex.Match(link, "->|\\|");
        if (linkMatch.Success) {
            int startPos = linkMatch.Index + linkMatch.Value.Length;
            int endPos = link.IndexOf("]]");
            name = link.Substring(startPos, endPos - startPos);
            text = link.Substring(2, startPos - linkMatch.Value.Length - 2);
        }
        //Simple link
        else {
            text = link.Substring(2, link.IndexOf("]]") - 2);
            name = text;
        }

        name = name.Trim();
        // A colon followed by "&" marks a requirement: for name "room2: &gold" the requirement
        // becomes "$gold", with every "&" turned into "$". Name keeps the suffix.
        Match reqMatch = Regex.Match(name, @":[\s]*(&amp;|&)");
        if (reqMatch.Success) {
            int reqIndex = reqMatch.Index + @":".Length;
            requirement = name.Substring(reqIndex, name.Length - reqIndex).Replace("&", "$").Trim();
        }
    }

    public string Name {
        get { return name; }
    }

    public string Text {
        get { return text; }
    }

    public string Requirement {
        get { return requirement; }
    }

    /// <summary>
    /// A link with no requirement always passes; otherwise FormatParser decides from the variable
    /// table.
    /// </summary>
    public bool IsRequirementSuccessful(Hashtable variables) {
        if (this.requirement == null) {
            return true;
        }
        return FormatParser.EvaluateConditional(this.requirement, variables);
    }
}



[Serializable]
public class Story {
    string name = string.Empty;
    StoryType type;
    int startNode;

    List<Passage> passages = new List<Passage>();
    public StoryData data = new StoryData();


    /// <summary>
    /// Filled only by ConvertEpub2Twine, so it stays null for stories loaded through ParseTwine.
    /// </summary>
    public Dictionary<string, byte[]> embeddedTextureBytes;

    public Story() {

    }

    public void ParseTwine(Hashtable storyObject, StoryType type) {
        this.name = storyObject.GetString("name");
        this.type = type;
        // Convert.ToInt32 throws on a non-numeric start node.
        startNode = Convert.ToInt32(storyObject.GetString("startnode"));

        ArrayList passagesArray = storyObject.GetArrayList("tw-passagedata");

        foreach (Hashtable passageObject in passagesArray) {
            Passage passage = new Passage();
            passage.ParseTwine(passageObject);

            // The storydata passage is matched case-insensitively and still added to the passage
            // list like any other.
            if (passage.Name.ToLower() == "storydata") {
                data.ParsePassageData(passage.Text);
            }

            passages.Add(passage);
        }
    }

    public void ConvertEpub2Twine(UEPubReader epubReader, string name) {

        Debug.Log("Epub Name: " + name);
        type = StoryType.EPUB;
        this.name = name;
        // Matches the id of the first page built below, since pageNameID starts at 1.
        startNode = 1;

        //Convert epub STORYDATA to twine
        this.data.author = epubReader.metadata.creator;
        this.data.coverImage = "EpubHeaders/" + name;
        this.data.title = epubReader.metadata.title;
        this.data.description = epubReader.metadata.description;

        embeddedTextureBytes = epubReader.textures;

        // Shared across all chapters, so page numbers run on from one chapter to the next.
        int pageNameID = 1;
        int maxCharacters = 3000;

        List<string> chapters = epubReader.chapters;

        for (int i = 0; i < chapters.Count; i++) {
            string passageText = chapters[i];

            //Replace paragraph classes. Format: <p class="block_3" style="...">
            passageText = Regex.Replace(passageText, @"<p class=""block_[36]""[^>]*>", "\n");

            //Replace italicized paragraph <p class="block_18" style="...">
            string blockOpenPattern = @"<p class=""block_18""[^>]*>";

            // Each pass rewrites the first remaining match and then searches again from the start.
            // The closing tag replaced is the first "</p>" after the opening position; if none is
            // left, the loop stops and later matches are left as they are.
            Match blockOpenMatch = Regex.Match(passageText, blockOpenPattern);
            while (blockOpenMatch.Success) {
                passageText = passageText.Remove(blockOpenMatch.Index, blockOpenMatch.Value.Length);
                passageText = passageText.Insert(blockOpenMatch.Index, @"''(font:""GarogierSDF"")[");
                int blockCloseIndex = passageText.IndexOf(@"</p>", blockOpenMatch.Index);
                if (blockCloseIndex == -1) {
                    break;
                }
                passageText = passageText.Remove(blockCloseIndex, @"</p>".Length);
                passageText = passageText.Insert(blockCloseIndex, @"]''");
                blockOpenMatch = Regex.Match(passageText, blockOpenPattern);
            }

            //Replace image <image></image>
            string imageOpenPattern = @"<im[^>]*>";

            var imageOpenMatch = Regex.Match(passageText, imageOpenPattern);

            while (imageOpenMatch.Success) {
                string srcName = "src=\"";
                // "<image" tags carry their path in xlink:href, other "<im" tags in src. For
                // example, <img src="../pics/a.png"/> becomes "[image pics/a.png]".
                if (imageOpenMatch.Value.Contains("<image")) {
                    srcName = "xlink:href=\"";
                }
                passageText = passageText.Remove(imageOpenMatch.Index, imageOpenMatch.Value.Length);
                int nameStartPos = imageOpenMatch.Value.IndexOf(srcName) + srcName.Length;
                var nameEndPos = imageOpenMatch.Value.IndexOf("\"", nameStartPos);
                string imageTexture = imageOpenMatch.Value.Substring(nameStartPos, nameEndPos - nameStartPos);

                passageText = passageText.Insert(imageOpenMatch.Index, @"[image " + imageTexture.Replace(@"../", string.Empty) + "]");
                imageOpenMatch = Regex.Match(passageText, imageOpenPattern);
            }

            //Replace headings
            passageText = Regex.Replace(passageText, @"<h1[^>]*>", "[break](size:+24)[(font:\"GarogierSDF\")[");
            passageText = Regex.Replace(passageText, @"</h1>", "]]");

            //Remove css and scripts
            passageText = Regex.Replace(passageText, @"(<style((.|\n)*)</style>)|(<script((.|\n)*)</script>)|(<title((.|\n)*)</title>)", string.Empty);

            //Remove other open and closed tags <...>
            passageText = Regex.Replace(passageText, @"<[^>]*>", string.Empty);

            //Make indent longer
            passageText = passageText.Replace("\t", "    ");

            //Remove XML Encoding
            passageText = passageText.XmlDecode();

            //Remove blank lines at the beginning
            passageText = Regex.Replace(passageText, @"^\s*\n\s*", "\n", RegexOptions.Singleline);

            passageText = FormatParser.RemoveEmptyMultilines(passageText);

            int offset = 0;

            // An empty last chapter still makes one page, the one that links to victory.
            while (offset < passageText.Length || (offset == 0 && i == chapters.Count - 1)) {
                string lineText = passageText;
                if (passageText.Length > maxCharacters) {
                    // Guarantees offset+maxCharacters is a valid start index for the backward
                    // LastIndexOf searches.
                    if (passageText.Length > offset + maxCharacters) {
                        int nextPos = passageText.LastIndexOf("\n", offset + maxCharacters, 300);
                        if (nextPos == -1) {
                            nextPos = passageText.LastIndexOf(" ", offset + maxCharacters, maxCharacters);
                        }

                        if (nextPos == -1) {
                            // With no break character found, a hard cut of exactly maxCharacters
                            // is made.
                            lineText = passageText.Substring(offset, maxCharacters);
                            offset += maxCharacters;
                        } else {
                            lineText = passageText.Substring(offset, (nextPos + 1) - offset);
                            offset = nextPos;
                        }
                    } else {
                        // Remainder page; adding maxCharacters is only to push offset past the end
                        // and end the loop.
                        lineText = passageText.Substring(offset, passageText.Length - offset);
                        offset += maxCharacters;
                    }
                } else {
                    offset += maxCharacters;
                }

                string next = string.Empty;
                // Only the last page of the last chapter links to victory; every other page links
                // to the next page number, including across chapter boundaries.
                if (i == chapters.Count - 1 && offset >= passageText.Length) {
                    next = @"[[Complete->victory]]";
                }
                else {
                    next = @"[[autolink->page" + (pageNameID + 1) + @"]]";
                }

                Passage passage = new Passage(pageNameID, "page" + pageNameID, string.Empty, lineText + next);
                passages.Add(passage);

                pageNameID++;
            }
        }
    }

    public string Name {
        get { return name; }
    }

    public StoryType Type {
        get { return type; }
    }

    public int StartNode {
        get { return startNode; }
    }

    public List<Passage> Passages {
        get { return this.passages; }
    }

    /// <summary>
    /// Linear, case-sensitive search that returns the first passage with that name, or null.
    /// </summary>
    public Passage GetPassageByName(string name) {
        foreach (Passage passage in this.Passages) {
            if (name == passage.Name) {
                return passage;
            }
        }
        return null;
    }

    /// <summary>
    /// Counts links, not passages, so a passage with two links to "victory" adds two.
    /// </summary>
    public int GetTotalNrOfVictories() {
        int nrOfVictories = 0;
        foreach (Passage passage in this.Passages) {
            PassageLinksResult parseResult = FormatParser.ParsePassageLinks(passage.Text);
            foreach (PassageLink link in parseResult.links) {
                if (link.Name == "victory") {
                    nrOfVictories++;
                }
            }
        }

        return nrOfVictories;
    }

    /// <summary>
    /// Same counting as victories, but for links whose target is exactly "gameover".
    /// </summary>
    public int GetTotalNrOfGameOvers() {

        int nrOfGameOvers = 0;
        foreach (Passage passage in this.Passages) {
            PassageLinksResult parseResult = FormatParser.ParsePassageLinks(passage.Text);
            foreach (PassageLink link in parseResult.links) {
                if (link.Name == "gameover") {
                    nrOfGameOvers++;
                }
            }
        }

        return nrOfGameOvers;
    }
}

[Serializable]
public class StoryData {
    public int chapter;
    public string title = "No title yet";
    public string description = "No description yet";
    public string coverImage = "placeholder";
    

    public string author = "Unknown";
    public string music = string.Empty;

    public StoryData() {

    }

    public void ParsePassageData(string text) {
        // Rows are split on "$", and each row is matched by a case-sensitive key prefix, with the
        // first matching key winning. For example, "$title My Story$chapter 3" sets title to "My
        // Story" and chapter to 3.
        string[] passageRows = Regex.Split(text, @"\$");

        foreach (string row in passageRows) {
            if (Regex.Match(row, @"^title").Success) {
                title = Regex.Replace(row, @"^title", string.Empty).Trim().XmlDecode();
            }
            else if (Regex.Match(row, @"^coverImage").Success) {
               // Unlike the other fields, the cover image is trimmed but not XML-decoded.
               coverImage = Regex.Replace(row, @"^coverImage", string.Empty).Trim();
            }
            else if (Regex.Match(row, @"^description").Success) {
                description = Regex.Replace(row, @"^description", string.Empty).Trim().XmlDecode();
            }
            else if (Regex.Match(row, @"^author").Success) {
                author = Regex.Replace(row, @"^author", string.Empty).Trim().XmlDecode();
            }
            else if (Regex.Match(row, @"^chapter").Success) {
                // Convert.ToInt32 throws on a non-numeric chapter value.
                chapter = Convert.ToInt32(Regex.Replace(row, @"^chapter", string.Empty).Trim().XmlDecode());
            }
            else if (Regex.Match(row, @"^music").Success) {
                music = Regex.Replace(row, @"^music", string.Empty).Trim().XmlDecode();
            }
        }
    }
}
