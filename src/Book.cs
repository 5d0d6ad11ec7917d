/*
 * Paginates an interactive story passage into a two-page book view and drives reading through it.
 * ReadStory picks one of three paths: a fresh start, state restored from history, or a full
 * rebuild. RenderPassage, NextPage and PreviousPage all lead to RenderPages, which parses the
 * passage text into a list of entries and lays them onto the over page through AddComponent until
 * the measured height passes maxHeight. The Add methods leave the start of the following page in
 * the under indices, and a Page is created from such a start position. Choices, dice tests,
 * autolinks and end links stop or redirect this flow, while RecordHistory and the checkpoint save
 * let ReadStory and AutoPlay lay out the same pages again later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MyExtensions;
using OrbCreationExtensions;
using PolyAndCode.UI;
using SpriteGlow;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public partial class Book : MonoBehaviour
{
    #region PUBLIC MEMBERS

    /// <summary>
    /// Single shared instance, set by the first Awake; GotoPassageLink reads the timing values
    /// through it.
    /// </summary>
    public static Book instance;

    public GameObject book;
    public GameObject contentOver;
    public GameObject contentUnder;
    public DiceRollScript diceRoll;
    public ActionButtonHelper diceButton;
    public ActionButtonHelper choiceButton;
    public ActionButtonHelper victoryButton;
    public ActionButtonHelper gameoverButton;
    public ChoiceScript choiceScript;

    public GameObject tmpPrefab;
    public List<GameObject> imagePrefabs;
    public GameObject buttonPrefab;
    public GameObject buttonVictoryPrefab;
    public GameObject buttonDeathPrefab;
    public GameObject passageRelationPrefab;
    public GameObject passageSkillPrefab;
    public GameObject passageRetinuePrefab;
    public GameObject passageDamagePrefab;
    public GameObject passageSoundPrefab;
    public FlipScript topFlipper;
    public FlipScript middleFlipper;
    public FlipScript bottomFlipper;
    public FlipBackScript backFlipper;

    /// <summary>
    /// These defaults are replaced by the book RectTransform's size at the start of every
    /// RenderPages, and every page-fill check compares against maxHeight.
    /// </summary>
    public float maxWidth = 800;
    public float maxHeight = 1280;
    /// <summary>
    /// Index into story.Passages of the passage being read, -1 until a passage is rendered; Update
    /// restarts timeSpent whenever it changes.
    /// </summary>
    private int index = -1;

    /// <summary>
    /// Set for EPUB stories by ReadStory: forceRenderBothPages fills the under page on every
    /// layout, and forceReveal shows every component as already revealed.
    /// </summary>
    public bool forceRenderBothPages;
    public bool forceReveal;

    /// <summary>
    /// Index into pages that AutoPlay lands on; -1 means AutoPlayThroughHistory has not found the
    /// reader's position yet.
    /// </summary>
    public int autoplayTargetPageIndex = -1;

    /// <summary>
    /// The over pair is the stringArray entry and character offset where the over page starts; once
    /// RenderPages has laid a page out, it holds the start of the next page, which NextPage uses
    /// for a new Page. The under pair is set by the Add methods to where the page after the over
    /// page begins, and a string offset of -1 means the whole entry.
    /// </summary>
    public int arrayOverIndex;
    public int stringOverIndex;
    public int arrayUnderIndex;
    public int stringUnderIndex;
    public int currentPage;
    public int totalPages;
    public float averageLineHeight;
    public int pageCharacterCount;
    public int pageWordCount;
    public int pageLineCount;

    /// <summary>
    /// High-water marks of what the reader has seen: content on an earlier page, or on this page at
    /// an entry index up to revealedIndex, is shown without a reveal animation.
    /// </summary>
    public int revealedPage;
    public int revealedIndex;

    /// <summary>
    /// Finished dice tests, keyed by the stringArray index of the test tag, with whether the roll
    /// succeeded; AddTest skips any test found here or in history.diceRolls.
    /// </summary>
    public Hashtable diceRolls = new Hashtable();

    /// <summary>
    /// Seconds spent on the current passage, counted by Update and sent with the link-click
    /// telemetry.
    /// </summary>
    [HideInInspector]
    public float timeSpent;

    [HideInInspector]
    public float wordCount;

    #endregion

    #region PRIVATE MEMBERS

    /// <summary>
    /// Passage index seen on the previous frame, compared in Update to detect a passage change.
    /// </summary>
    private int oldIndex;

    /// <summary>
    /// Every object created for the two pages; RenderPages destroys them all before each layout,
    /// and RevealComponents walks them in creation order.
    /// </summary>
    private List<GameObject> children = new List<GameObject>();
    private Coroutine revealRoutine;
    /// <summary>
    /// Start positions of the pages laid out so far; page number n is stored at pages[n - 1].
    /// </summary>
    private List<Page> pages = new List<Page>();

    private Story story;
    private Passage passage;
    private Hashtable variables;

    private History history;

    /// <summary>
    /// Next entry of history.passageLinks to replay during AutoPlay.
    /// </summary>
    public int autoplayPassageIndex;
    /// <summary>
    /// Set by AddLinks when the passage's only link is an autolink; RenderPages follows it once
    /// layout is done, except during autoplay.
    /// </summary>
    private PassageLink autolink;
    /// <summary>
    /// Parse state of the current passage; when its text is set, RenderPages parses onward from its
    /// endIndex instead of from the start of the passage.
    /// </summary>
    private PassageTextResult ptr;

    private int stoppedContentIndex;

    /// <summary>
    /// Entries of earlier passages, prepended to the new passage's entries so array indexes keep
    /// counting across passage links.
    /// </summary>
    private List<string> oldStringArray;
    private List<string> stringArray;

    private RectTransform rtBook;
    private VerticalLayoutGroup vlg;

    private bool autoPlay;

    /// <summary>
    /// stringArray index of the test waiting for DoDiceRoll.
    /// </summary>
    private int testArrayIndex = 0;

    /// <summary>
    /// Victory or game-over link that OnEndChapter follows.
    /// </summary>
    private PassageLink endChapterLink;
    #endregion

    #region MONO BEHAVIORS

    /// <summary>
    /// Keeps one Book; a second instance removes only its own component and leaves its GameObject
    /// in place.
    /// </summary>
    void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
        else if (instance != this)
        {
            GameObject.Destroy(this);
        }
    }

    void Start()
    {
        // Cached because RenderPages reads the book size, and the over page's padding and spacing,
        // on every layout.
        rtBook = book.GetComponent<RectTransform>();
        vlg = contentOver.GetComponent<VerticalLayoutGroup>();
    }

    #endregion

    #region PUBLIC METHODS

    /// <summary>
    /// Rebuilds the whole page list from the story's start node by replaying the reader's recorded
    /// links, for when saved page breaks no longer match the font. While autoPlay is set, content
    /// is laid out as revealed, and no history or checkpoint is written. Autolinks are also not
    /// followed automatically, so AutoPlayThroughHistory alone drives the replay.
    /// </summary>
    public void AutoPlay()
    {
        Reset();

        autoPlay = true;
        autoplayTargetPageIndex = -1;

        // StartNode becomes a zero-based index into story.Passages, the same way PID - 1 does in
        // GotoPassageLink.
        index = story.StartNode - 1;
        // Restores past rolls so tests already passed are skipped instead of stopping the replay
        // at a dice button.
        diceRolls = new Hashtable(history.diceRolls);

        autoplayPassageIndex = 0;
        
        // Rendering the first passage already calls NextPage, so the replay starts with newPassage
        // true and does not flip again.
        RenderPassage(index, false);
        AutoPlayThroughHistory(true);
        
        // Every rebuilt page counts as seen; currentPage is one-based while the target index is
        // zero-based.
        revealedPage = pages.Count;
        currentPage = autoplayTargetPageIndex + 1;

        autoPlay = false;
        // When the target is the last rebuilt page, revealedPage equals currentPage and only the
        // over page is filled. For an earlier target, revealedPage is beyond it and the under page
        // is filled too.
        if (pages.Count - 1 == autoplayTargetPageIndex)
        {
            RenderPages(pages[autoplayTargetPageIndex]);
        }
        else
        {
            RenderPages(pages[autoplayTargetPageIndex], true);
        }
    }

    /// <summary>
    /// Replays reading one step per call, recursing until the furthest recorded position is
    /// reached. After each layout, the over indices hold the start of the following page. The first
    /// page whose following start reaches the saved reading position becomes the target, since
    /// RecordHistory saved that position the same way. Example: saved position (12, 0) and a page
    /// ending at (12, 40) make that page the target.
    /// </summary>
    void AutoPlayThroughHistory(bool newPassage = false)
    {
        if (arrayOverIndex == history.arrayOverIndex && stringOverIndex >= history.stringOverIndex && autoplayTargetPageIndex == -1)
        {
            autoplayTargetPageIndex = currentPage - 1;
        }
        else if (arrayOverIndex > history.arrayOverIndex && autoplayTargetPageIndex == -1)
        {
            autoplayTargetPageIndex = currentPage - 1;
        }

        // Stops at the furthest position ever reached, so the rebuilt pages end where the reader's
        // progress ended.
        if (arrayOverIndex == history.highestArrayOverIndex && stringOverIndex >= history.highestStringOverIndex)
        {
            return;
        }
        else if (arrayOverIndex > history.highestArrayOverIndex)
        {
            return;
        }
        else if (choiceButton.IsActive() || autolink != null)
        {
            if (autoplayPassageIndex > history.passageLinks.Count - 1)
            {
                // Recorded links are used up; if the reading position was never matched, the last
                // page becomes the target.
                if (autoplayTargetPageIndex == -1)
                {
                    autoplayTargetPageIndex = pages.Count - 1;
                }
                return;
            }
            GotoPassageLink(history.passageLinks[autoplayPassageIndex]);
            autoplayPassageIndex++;
            AutoPlayThroughHistory(true);
        }
        else
        {
            // After a link, RenderPassage has already laid out the current page again with the new
            // passage appended, so flipping here would skip a page.
            if (!newPassage)
            {
                NextPage();
            }
            AutoPlayThroughHistory();
        }
    }

    /// <summary>
    /// Chooses how to open a story. forceReset starts from the given passage. An already open story
    /// keeps its layout unless the font changed since its history was recorded, which triggers a
    /// rebuild. Another story with saved progress is restored from history when the font matches
    /// and rebuilt otherwise, and a story with no progress starts fresh.
    /// </summary>
    public void ReadStory(Story story, Hashtable variables, History history, int index, bool forceReset = false)
    {
        if (story.Type == StoryType.EPUB)
        {
            forceRenderBothPages = true;
            forceReveal = true;
        }
        else
        {
            forceRenderBothPages = false;
            forceReveal = false;
        }

        if (forceReset)
        {
            Reset();
            this.history = history;
            this.story = story;
            this.variables = variables;
            RenderPassage(index, false);
            return;
        }
        
        if (this.story == story)
        {
            bool isSameFont = this.history.fontSize == FontController.instance.fontSize && this.history.fontFamily == FontController.instance.font.name;
            if (!isSameFont && this.story == story)
            {
                AutoPlay();
                PassageMenuController.instance.Hide();
                return;
            }

            PassageMenuController.instance.Hide();
        }
        else if (history.highestArrayOverIndex != 0)
        {
            this.history = history;
            this.story = story;
            this.variables = variables;
            bool isSame = history.fontSize == FontController.instance.fontSize && history.fontFamily == FontController.instance.font.name;
            if (isSame)
            {
                Reset();

                // The saved lists and table are copied rather than shared, so later reading leaves
                // the history object unchanged until RecordHistory writes it again.
                currentPage = history.currentPage;
                pages = new List<Page>(history.pages);
                oldStringArray = new List<string>(history.oldStringArray);
                stringArray = new List<string>(history.stringArray);
                arrayOverIndex = history.arrayOverIndex;
                stringOverIndex = history.stringOverIndex;
                revealedPage = history.revealedPage;
                revealedIndex = history.revealedIndex;
                diceRolls = new Hashtable(history.diceRolls);

                // useHistoryPtr makes parsing resume from the saved parse state.
                RenderPassage(index, false, true);
            }
            else
            {
                AutoPlay();
            }

            PassageMenuController.instance.Hide();
        }
        else
        {
            Reset();
            this.history = history;
            this.story = story;
            this.variables = variables;
            RenderPassage(index, false);
        }
    }

    /// <summary>
    /// Switches to passage index and lays it out. With saveOldString, the entries shown so far
    /// become oldStringArray and are prepended to the new passage's entries; this includes the
    /// chosen link text that GotoPassageLink just appended.
    /// </summary>
    void RenderPassage(int index, bool saveOldString, bool useHistoryPtr = false)
    {
        if (saveOldString)
        {
            oldStringArray = stringArray;
        }

        this.index = index;
        stoppedContentIndex = 0;

        if (useHistoryPtr)
        {
            ptr = history.ptr;
        }
        else
        {
            ptr = new PassageTextResult();
        }

        // Restarts the story music and clears temporary damage, relation and skill values for the
        // new passage.
        SoundController.instance.Play(story.data.music, true);
        DamageController.instance.ResetTempDamage();
        RelationController.instance.ResetTempRelation();
        SkillController.instance.ResetTempSkill();

        // When pages exist, the current page is laid out again so the new passage continues right
        // after the earlier entries. After Reset the list is empty, and NextPage creates page 1 at
        // position (0, 0).
        if (pages.Count > 0)
        {
            RenderPages(pages[currentPage - 1]);
        }
        else
        {
            NextPage();
        }
    }

    /// <summary>
    /// Advances the one-based currentPage. Past the end of the list, a new Page begins at the over
    /// indices, which the previous layout left at the first entry not yet shown. Otherwise the
    /// stored start of that page is reused.
    /// </summary>
    public void NextPage()
    {
        Debug.Log("############## NEXT PAGE #####################");
        currentPage++;
        // Flipping stays off until ActivateFlippers runs after the layout or the reveal.
        DisableFlippers();
        Page page;
        if (currentPage > pages.Count)
        {
            page = new Page(arrayOverIndex, stringOverIndex);
            pages.Add(page);
            RenderPages(page);
        }
        else if (currentPage == pages.Count)
        {
            page = pages[currentPage - 1];
            RenderPages(page);
        }
        else
        {
            page = pages[currentPage - 1];
            RenderPages(page, true);
        }
    }

    /// <summary>
    /// Does nothing on page 1; back and middle flipping keep their state because DisableFlippers is
    /// called with false.
    /// </summary>
    public void PreviousPage()
    {
        if (currentPage == 1)
        {
            return;
        }
        Debug.Log("############## PREVIOUS PAGE #####################");
        currentPage--;
        DisableFlippers(false);
        Page page = pages[currentPage - 1];
        RenderPages(page, true);
    }

    /// <summary>
    /// Clears the book and lays out a page. Entries from the page's start go onto the over page,
    /// and the position reached becomes the new over indices. The under page is filled when forced
    /// or already seen. Afterwards the method records history, then either follows a pending
    /// autolink or marks the page seen, starts the reveal and saves a checkpoint.
    /// </summary>
    void RenderPages(Page page, bool renderBothPages = false)
    {
        totalPages = pages.Count;
        // Measured on every call, so a resized book moves the page breaks.
        maxHeight = rtBook.GetHeight();
        maxWidth = rtBook.GetWidth();

        choiceButton.Hide();
        diceButton.Hide();
        gameoverButton.Hide();
        victoryButton.Hide();
        choiceScript.gameObject.SetActive(false);
        diceRoll.gameObject.SetActive(false);
        // Cleared before layout; AddLinks sets it again only if this page reaches the passage's
        // single autolink.
        autolink = null;

        // A reveal still running would step through the objects destroyed below.
        if (revealRoutine != null) StopCoroutine(revealRoutine);
        foreach (GameObject child in children)
        {
            Button button = child.GetComponent<Button>();
            if (button != null)
            {
                button.onClick.RemoveAllListeners();
            }

            Destroy(child);
        }
        children.Clear();

        // The page's stored start; AddText uses stringOverIndex as a character offset into that
        // entry.
        arrayOverIndex = page.arrayIndex;
        stringOverIndex = page.stringIndex;
        pageCharacterCount = 0;
        pageWordCount = 0;
        pageLineCount = 0;

        // Parsing uses the current variables on every layout. With an earlier result it continues
        // from that result's text at its endIndex; otherwise it starts at the beginning of the
        // passage text.
        if (ptr.text != null)
        {
            ptr = FormatParser.ParsePassageText(ptr.text, ptr.endIndex, variables);
        }
        else
        {
            ptr = FormatParser.ParsePassageText(story.Passages[index].Text, 0, variables);
        }

        PassageLinksResult linkResult = FormatParser.ParsePassageLinks(ptr.text);
        stringArray = FormatParser.SplitPassageText(linkResult.text);

        // Earlier passages' entries come first, so indexes stored in pages, history and diceRolls
        // stay valid after a link.
        if (oldStringArray != null && oldStringArray.Count > 0)
        {
            List<string> list = new List<string>();
            list.AddRange(oldStringArray);
            list.AddRange(stringArray);
            stringArray = list;
        }

        RenderOverPage(linkResult);

        // From here on, the over indices mean the start of the following page, which NextPage and
        // RecordHistory rely on.
        stringOverIndex = stringUnderIndex;
        arrayOverIndex = arrayUnderIndex;

        if (forceRenderBothPages || revealedPage > currentPage)
        {
            RenderUnderPage(linkResult);
        }

        // When the next start lies past the last entry, a [pagebreak] entry is appended and the
        // start moves on by one: 10 entries with a next start of 10 become 11 entries with the
        // start at 11.
        if (arrayOverIndex > stringArray.Count - 1)
        {
            Debug.Log("##### Added page break!");
            arrayOverIndex++;
            stringArray.Add("[pagebreak]");
        }

        // Autoplay skips recording so the replay does not overwrite the reader's saved positions
        // and highest indices.
        if (!autoPlay)
        {
            RecordHistory();
        }
        
        // An autolink is followed at once, before the page is marked seen or revealed.
        if (autolink != null && !autoPlay)
        {
            OnMakeChoice(autolink);
        }
        else
        {
            if (currentPage > revealedPage)
            {
                revealedPage = currentPage;
            }
            if (arrayOverIndex > revealedIndex)
            {
                revealedIndex = arrayOverIndex;
            }

            // EPUB pages are already shown revealed, so flipping is enabled at once; other stories
            // enable it when RevealComponents finishes.
            if (story.Type == StoryType.EPUB)
            {
                ActivateFlippers();
            }
            else
            {
                revealRoutine = StartCoroutine(RevealComponents());
            }
            
            if (!autoPlay)
            {
                GameController.instance.SaveCheckPoint(story, history, variables, StoryStatus.READING);
            }
            GC.Collect();
        }
    }

    #endregion

    #region RENDERING CONTENT
    /// <summary>
    /// Adds entries from arrayOverIndex until one asks to stop or the height plus bottom padding
    /// passes maxHeight; the Add methods set the under indices to the break point. Links are added
    /// only when every remaining entry fit, that is, when the passage's end is on this page.
    /// </summary>
    void RenderOverPage(PassageLinksResult linkResult)
    {
        float height = vlg.padding.top;

        for (int i = arrayOverIndex; i < stringArray.Count; i++)
        {
            string t = stringArray[i];
            ComponentResult cr = AddComponent(i, t, height);
            height = cr.height;

            if (cr.breakRender || (height + vlg.padding.bottom > maxHeight))
            {
                Debug.Log("We broke page!");
                return;
            }
        }

        AddLinks(linkResult, true);
    }

    /// <summary>
    /// Same loop for the following page, starting from the under indices; the Add methods may move
    /// those indices again while filling it.
    /// </summary>
    void RenderUnderPage(PassageLinksResult linkResult)
    {
        float height = vlg.padding.top;

        for (int i = arrayUnderIndex; i < stringArray.Count; i++)
        {
            string t = stringArray[i];
            ComponentResult cr = AddComponent(i, t, height, false);
            height = cr.height;

            if (cr.breakRender || (height + vlg.padding.bottom) > maxHeight)
            {
                return;
            }
        }
        AddLinks(linkResult, false);
    }

    /// <summary>
    /// Dispatches one entry by its leading tag and returns the running height. The entry is shown
    /// already revealed during autoplay, with forceReveal, on a page before revealedPage, or on
    /// that page at an index up to revealedIndex. The under page counts as currentPage + 1.
    /// </summary>
    ComponentResult AddComponent(int arrayIndex, string text, float height, bool isOverPage = true)
    {
        bool isSaveRendered = false;
        int page = isOverPage ? this.currentPage : this.currentPage + 1;

        if (autoPlay || forceReveal || page < revealedPage || (page == revealedPage && arrayIndex <= revealedIndex))
        {
            isSaveRendered = true;
        }
        else
        {
            isSaveRendered = false;
        }

        // An entry that starts with '[' is a tag. A tag the pattern does not list gives an empty
        // match and is laid out as text, like the listed tags without a case such as [xgesture,
        // [xtap and [autolink.
        if (text[0] == '[')
        {
            Match match = Regex.Match(text, @"\[video|\[image|\[img|\[effect|\[sound|\[xgesture|\[animation|\[xtap|\[xtest|\[xbattle|\[xmorale|\[xskill|\[xtrait|\[xrelation|\[xretinue|\[xdamage|\[pagebreak|\[break|\[autolink");

            switch (match.Value)
            {
                // Video, animation and effect tags, and sound tags on the under page, add no
                // object and return a default ComponentResult.
                case "[video":
                    break;
                case "[image":
                case "[img":
                    return AddImage(arrayIndex, text, match.Value, height, isOverPage, isSaveRendered);
                case "[xtest":
                case "[xbattle":
                case "[xmorale":
                    return AddTest(arrayIndex, height, isOverPage, isSaveRendered);
                case "[xtrait":
                    return AddTrait(arrayIndex, text, match.Value, height, isOverPage, isSaveRendered);
                case "[xskill":
                    return AddSkill(arrayIndex, text, match.Value, height, isOverPage, isSaveRendered);
                case "[xdamage":
                    return AddDamage(arrayIndex, text, match.Value, height, isOverPage, isSaveRendered);
                case "[xrelation":
                    return AddRelation(arrayIndex, text, match.Value, height, isOverPage, isSaveRendered);
                case "[xretinue":
                    return AddRetinue(arrayIndex, text, match.Value, height, isOverPage, isSaveRendered);
                case "[animation":
                    break;
                case "[pagebreak":
                    // A page break where no height has been used yet adds nothing.
                    if (height == 0)
                    {
                        return new ComponentResult(height, false);
                    }
                    arrayUnderIndex = arrayIndex + 1;
                    stringUnderIndex = -1;
                    // Otherwise the next page starts after the break, and the returned height is
                    // maxHeight + 1 whatever the current height: 400 on a 1280 page gives 1281, so
                    // the page loop stops.
                    return new ComponentResult(height + (maxHeight - height) + 1, false);
                case "[sound":
                    if (isOverPage)
                    {
                        return AddSoundEffect(text, height, isOverPage);
                    }
                    break;
                case "[effect":
                    break;
                case "[break":
                    return new ComponentResult(height, false);
                default:
                    return AddText(arrayIndex, text, height, isOverPage, isSaveRendered);
            }
        }
        else
        {
            return AddText(arrayIndex, text, height, isOverPage, isSaveRendered);
        }

        return new ComponentResult();
    }

    /// <summary>
    /// Picks a random image frame prefab and fills it with the tag's sprite. The sprite is looked
    /// up in ResourceController, then in the story's embedded image bytes, and otherwise loaded
    /// from ResourceController anyway. An image that would overflow the page is destroyed, and the
    /// next page starts at this entry.
    /// </summary>
    ComponentResult AddImage(int arrayIndex, string t, string matchValue, float height, bool isOverPage, bool isRevealed)
    {
        GameObject go = Instantiate(imagePrefabs[UnityEngine.Random.Range(0, imagePrefabs.Count)]);
        PassagePhotoHelper pph = go.GetComponent<PassagePhotoHelper>();
        Image image = pph.photo;

        // Find sprite image
        string imageName = FormatParser.ParseImageNameFromTag(t, matchValue);
        Sprite sprite;
        ResourceController rc = ResourceController.instance;
        if (rc.HasSprite(imageName))
        {
            sprite = rc.LoadSprite(imageName);
            image.sprite = Sprite.Create(sprite.texture, sprite.rect, sprite.pivot);
        }
        else if (story.embeddedTextureBytes != null && story.embeddedTextureBytes.ContainsKey(imageName))
        {
            // LoadImage resizes the 2x2 texture to the decoded image's dimensions.
            Texture2D tex = new Texture2D(2, 2);
            tex.LoadImage(story.embeddedTextureBytes[imageName]);
            sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            image.sprite = sprite;
        }
        else
        {
            sprite = rc.LoadSprite(imageName);
            image.sprite = Sprite.Create(sprite.texture, sprite.rect, sprite.pivot);
        }

        // Height grows by the prefab's preferred height plus the layout spacing.
        height = height + go.GetComponent<LayoutElement>().preferredHeight + vlg.spacing;

        if (height + vlg.padding.bottom > maxHeight)
        {
            arrayUnderIndex = arrayIndex;
            stringUnderIndex = -1;
            Destroy(go);

            // The returned value already overflows, so the caller's check stops the page.
            return new ComponentResult(height + vlg.padding.bottom, false);
        }

        // The image is parented only after the fit check, while the other widgets are parented
        // before it.
        pph.cutoutEffect.Init(isRevealed);
        go.transform.SetParent(isOverPage ? contentOver.transform : contentUnder.transform, false);

        children.Add(go);

        return new ComponentResult(height);
    }

    /// <summary>
    /// Builds a skill-style widget that announces a trait change. The label uses the trait's _name
    /// variable and says increased for positive values and decreased otherwise, zero included.
    /// Overflow works as in AddImage, and tapping the widget opens the character view.
    /// </summary>
    ComponentResult AddTrait(int arrayIndex, string t, string matchValue, float height, bool isOverPage, bool isRevealed)
    {
        GameObject go = Instantiate(passageSkillPrefab);
        go.transform.SetParent(isOverPage ? contentOver.transform : contentUnder.transform, false);

        PassageSkillHelper helper = go.GetComponent<PassageSkillHelper>();
        TraitVariable traitVariable = FormatParser.ParseTraitFromTag(t, matchValue);
        helper.skillVariable = "$trait_" + traitVariable.variable;
        helper.skillValue = traitVariable.value;
        helper.skillUpText.text = variables.GetString("$trait_" + traitVariable.variable + "_name") + ((traitVariable.value > 0) ? " increased." : " decreased.");

        string spriteName = "trait_" + traitVariable.variable + "_icon";
        Sprite sprite;
        ResourceController rc = ResourceController.instance;
        sprite = rc.LoadSprite(spriteName);
        helper.icon.sprite = Sprite.Create(sprite.texture, sprite.rect, sprite.pivot);

        height = height + go.GetComponent<LayoutElement>().preferredHeight + vlg.spacing;

        if (height + vlg.padding.bottom > maxHeight)
        {
            arrayUnderIndex = arrayIndex;
            stringUnderIndex = -1;
            Destroy(go);

            return new ComponentResult(height + vlg.padding.bottom, false);
        }

        helper.cutoutEffect.Init(isRevealed);

        Button btn = go.GetComponent<Button>();
        btn.onClick.AddListener(() =>
        {
            ViewController.instance.ChangeView(ViewController.instance.viewCharacter);
        });

        children.Add(go);

        return new ComponentResult(height);
    }

    /// <summary>
    /// A test already rolled, here or in history, is passed over. An unrolled test ends the under
    /// page where it stands. On the over page it ends the page, moves the next start to the test
    /// entry and shows the dice button for DoDiceRoll.
    /// </summary>
    ComponentResult AddTest(int arrayIndex, float height, bool isOverPage, bool isRevealed)
    {
        if (diceRolls.ContainsKey(arrayIndex) || history.diceRolls.ContainsKey(arrayIndex))
        {
            return new ComponentResult(height);
        }
        else if (!isOverPage)
        {
            return new ComponentResult(height, true);
        }

        arrayUnderIndex = arrayIndex;
        stringUnderIndex = -1;
        testArrayIndex = arrayIndex;

        ShowDiceButton();

        return new ComponentResult(height, true);
    }

    void ShowDiceButton()
    {
        diceButton.Show();
    }

    /// <summary>
    /// Plays the roll with the outcome already decided by $is_test_successful. When the animation
    /// ends, the result is stored under the test's entry index, the text is parsed again with the
    /// current variables, and the current page is laid out again. AddTest then skips the test, so
    /// layout continues past it.
    /// </summary>
    public void DoDiceRoll()
    {
        DisableFlippers();

        diceRoll.gameObject.SetActive(true);
        bool success = variables.GetBool("$is_test_successful");

        diceRoll.StartRoll(success, variables.GetString("dice_roll_data"), () =>
        {
            diceRolls.Add(testArrayIndex, success);
            ptr = FormatParser.ParsePassageText(ptr.text, ptr.endIndex, variables);
            RenderPages(pages[currentPage - 1]);
        });
    }

    /// <summary>
    /// Same pattern for a skill change; positive values get a plus sign, so value 2 with name
    /// Archery gives "+2 Archery", and negative values keep their own minus sign. Tapping opens the
    /// skills view.
    /// </summary>
    ComponentResult AddSkill(int arrayIndex, string t, string matchValue, float height, bool isOverPage, bool isRevealed)
    {
        GameObject go = Instantiate(passageSkillPrefab);
        go.transform.SetParent(isOverPage ? contentOver.transform : contentUnder.transform, false);

        PassageSkillHelper helper = go.GetComponent<PassageSkillHelper>();

        SkillVariable skillVariable = FormatParser.ParseSkillFromTag(t, matchValue);
        helper.skillVariable = "$skill_" + skillVariable.variable;
        helper.skillValue = skillVariable.value;
        helper.skillUpText.text = ((skillVariable.value > 0) ? "+" : string.Empty) + skillVariable.value + " " + variables.GetString("$skill_" + skillVariable.variable + "_name");

        string spriteName = "skill_" + skillVariable.variable + "_icon";
        Sprite sprite;
        ResourceController rc = ResourceController.instance;
        sprite = rc.LoadSprite(spriteName);
        helper.icon.sprite = Sprite.Create(sprite.texture, sprite.rect, sprite.pivot);

        height = height + go.GetComponent<LayoutElement>().preferredHeight + vlg.spacing;

        if (height + vlg.padding.bottom > maxHeight)
        {
            arrayUnderIndex = arrayIndex;
            stringUnderIndex = -1;
            Destroy(go);

            return new ComponentResult(height + vlg.padding.bottom, false);
        }

        helper.cutoutEffect.Init(isRevealed);
        Button btn = go.GetComponent<Button>();
        btn.onClick.AddListener(() =>
        {
            ViewController.instance.ChangeView(ViewController.instance.viewSkills);
        });
        children.Add(go);

        return new ComponentResult(height);
    }

    /// <summary>
    /// Retinue widget whose text comes from the helper and whose font size follows the reader's
    /// setting; the icon is loaded but hidden. Tapping opens the relations view.
    /// </summary>
    ComponentResult AddRetinue(int arrayIndex, string t, string matchValue, float height, bool isOverPage, bool isRevealed)
    {
        GameObject go = Instantiate(passageRetinuePrefab);
        go.transform.SetParent(isOverPage ? contentOver.transform : contentUnder.transform, false);

        PassageRetinueHelper helper = go.GetComponent<PassageRetinueHelper>();

        RetinueVariable v = FormatParser.ParseRetinueFromTag(t, matchValue);
        helper.retinueVariable = v.variable;
        helper.retinueValue = v.value;
        helper.retinueUpText.text = helper.GetRetinueText(v.value, v.variable);
        helper.retinueUpText.fontSize = FontController.instance.fontSize;

        string spriteName = "retinue_icon";
        Sprite sprite;
        ResourceController rc = ResourceController.instance;
        sprite = rc.LoadSprite(spriteName);
        helper.icon.sprite = Sprite.Create(sprite.texture, sprite.rect, sprite.pivot);
        helper.icon.gameObject.SetActive(false);

        height = height + go.GetComponent<LayoutElement>().preferredHeight + vlg.spacing;

        if (height + vlg.padding.bottom > maxHeight)
        {
            arrayUnderIndex = arrayIndex;
            stringUnderIndex = -1;
            Destroy(go);

            return new ComponentResult(height + vlg.padding.bottom, false);
        }

        helper.cutoutEffect.Init(isRevealed);
        Button btn = go.GetComponent<Button>();
        btn.onClick.AddListener(() =>
        {
            ViewController.instance.ChangeView(ViewController.instance.viewRelations);
        });

        children.Add(go);

        return new ComponentResult(height);
    }

    /// <summary>
    /// Damage widget for the tag's $planehp_ variable, showing the value with a leading minus and
    /// the part name from DamageController. Tapping opens the chronicle view; this method does not
    /// change the variable.
    /// </summary>
    ComponentResult AddDamage(int arrayIndex, string t, string matchValue, float height, bool isOverPage, bool isRevealed)
    {
        GameObject go = Instantiate(passageDamagePrefab);
        go.transform.SetParent(isOverPage ? contentOver.transform : contentUnder.transform, false);

        PassageDamageHelper helper = go.GetComponent<PassageDamageHelper>();
        DamageVariable v = FormatParser.ParseDamageFromTag(t, matchValue);
        helper.damageVariable = "$planehp_" + v.variable;
        helper.damageValue = v.value;
        helper.damageValueText.text = "-" + v.value;
        helper.damageTypeText.text = DamageController.GetPartName(v.variable);

        height = height + go.GetComponent<LayoutElement>().preferredHeight + vlg.spacing;

        if (height + vlg.padding.bottom > maxHeight)
        {
            arrayUnderIndex = arrayIndex;
            stringUnderIndex = -1;
            Destroy(go);

            return new ComponentResult(height + vlg.padding.bottom, false);
        }

        helper.cutoutEffect.Init(isRevealed);
        Button btn = go.GetComponent<Button>();
        btn.onClick.AddListener(() =>
        {
            ViewController.instance.ChangeView(ViewController.instance.viewChronicle);
        });

        children.Add(go);

        return new ComponentResult(height);
    }

    /// <summary>
    /// Relation widget showing the tag's flavour text in curly quotes and a portrait loaded from
    /// relation_ plus the variable. Tapping opens the relations view.
    /// </summary>
    ComponentResult AddRelation(int arrayIndex, string t, string matchValue, float height, bool isOverPage, bool isRevealed)
    {
        GameObject go = Instantiate(passageRelationPrefab);
        go.transform.SetParent(isOverPage ? contentOver.transform : contentUnder.transform, false);

        PassageRelationHelper helper = go.GetComponent<PassageRelationHelper>();
        RelationVariable rv = FormatParser.ParseRelationFromTag(t, matchValue);
        helper.relationVariable = "$relation_" + rv.variable;
        helper.relationValue = rv.value;
        helper.flavour.text = "“" + rv.flavour + "”";

        string spriteName = "relation_" + rv.variable;
        Sprite sprite;
        ResourceController rc = ResourceController.instance;
        sprite = rc.LoadSprite(spriteName);
        helper.portrait.sprite = Sprite.Create(sprite.texture, sprite.rect, sprite.pivot);

        height = height + go.GetComponent<LayoutElement>().preferredHeight + vlg.spacing;

        if (height + vlg.padding.bottom > maxHeight)
        {
            arrayUnderIndex = arrayIndex;
            stringUnderIndex = -1;
            Destroy(go);

            return new ComponentResult(height + vlg.padding.bottom, false);
        }

        helper.cutoutEffect.Init(isRevealed);
        Button btn = go.GetComponent<Button>();
        btn.onClick.AddListener(() =>
        {
            ViewController.instance.ChangeView(ViewController.instance.viewRelations);
        });

        children.Add(go);

        return new ComponentResult(height);
    }

    /// <summary>
    /// Decides how the passage ends. A single autolink is stored for RenderPages to follow, and a
    /// single gameover or victory link shows its end button. Any other links become choices, on the
    /// over page only.
    /// </summary>
    void AddLinks(PassageLinksResult linkResult, bool isOverPage)
    {
        if (linkResult.links.Count == 1 && linkResult.links[0].Text == "autolink")
        {
            autolink = linkResult.links[0];
        }
        else if (linkResult.links.Count == 1 && linkResult.links[0].Name == "gameover")
        {
            gameoverButton.Show();
            endChapterLink = linkResult.links[0];
        }
        else if (linkResult.links.Count == 1 && linkResult.links[0].Name == "victory")
        {
            victoryButton.Show();
            endChapterLink = linkResult.links[0];
        }
        else if (isOverPage)
        {
            // The choice prompt comes from the last entry: the text after its last newline and, if
            // that contains a period, the part after the final period. 'The gate opens. Where
            // now?' has no newline, so it splits into 'The gate opens' and ' Where now?', giving
            // 'Where now?'.
            string lastLine = stringArray[stringArray.Count - 1];

            int newLinePosEnd = lastLine.LastIndexOf("\n") + 1;
            if (newLinePosEnd > -1)
            {
                string[] stringSplit = lastLine.Substring(newLinePosEnd).Split('.');
                if (stringSplit.Length > 1)
                {
                    lastLine = stringSplit[stringSplit.Length - 1].Trim();
                }
                else
                {
                    lastLine = lastLine.Substring(newLinePosEnd, lastLine.Length - newLinePosEnd).Trim();
                }
            }

            choiceScript.AddChoices(lastLine, linkResult.links);
            choiceButton.Show();
        }
    }

    /// <summary>
    /// Hides both end buttons and follows the stored victory or game-over link.
    /// </summary>
    public void OnEndChapter()
    {
        gameoverButton.Hide();
        victoryButton.Hide();
        GotoPassageLink(endChapterLink);
    }

    /// <summary>
    /// Records the link before following it so AutoPlay can replay the same path; RenderPages also
    /// sends autolinks here.
    /// </summary>
    public void OnMakeChoice(PassageLink link)
    {
        history.passageLinks.Add(link);
        GotoPassageLink(link);
    }

    /// <summary>
    /// Lays out one text entry, resuming at the stored character offset when the page starts inside
    /// it. textLengthModifier keeps that offset so the next break is stored relative to the whole
    /// entry. A page starting at 249 whose text is cut to 300 characters makes the next page start
    /// at 249 + 299 = 548.
    /// </summary>
    ComponentResult AddText(int arrayIndex, string text, float height, bool isOverPage, bool isRevealed)
    {
        int textLengthModifier = 0;
        if (isOverPage)
        {
            // An offset of 0, of -1 or past the end means the whole entry; either way the offset
            // is used once and then cleared.
            if (stringOverIndex > 0 && stringOverIndex <= text.Length - 1)
            {
                text = text.Substring(stringOverIndex);
                textLengthModifier = stringOverIndex;
                stringOverIndex = 0;
            }
            else
            {
                stringOverIndex = 0;
            }
        }
        else
        {
            if (stringUnderIndex > 0 && stringUnderIndex <= text.Length - 1)
            {
                text = text.Substring(stringUnderIndex);
                textLengthModifier = stringUnderIndex;
                stringUnderIndex = 0;
            }
            else
            {
                stringUnderIndex = 0;
            }
        }

        // Long entries are capped at 3000 characters.
        if (text.Length > 3000)
        {
            text = text.Substring(0, 3000);
        }

        if (string.IsNullOrEmpty(text))
        {
            return new ComponentResult(0, false);
        }

        GameObject go = Instantiate(tmpPrefab);
        PassageTextHelper helper = go.GetComponent<PassageTextHelper>();
        TextMeshProUGUI tmp = helper.tmp;
        tmp.font = FontController.instance.font;
        tmp.fontSize = FontController.instance.fontSize;
        tmp.text = text;

        go.transform.SetParent(isOverPage ? contentOver.transform : contentUnder.transform, false);
        children.Add(go);

        // Height is measured at the page's inner width, and the text box is sized to it before the
        // fit check.
        Vector2 preferredValues = tmp.GetPreferredValues(tmp.text, (maxWidth - vlg.padding.left - vlg.padding.right), 0);

        tmp.rectTransform.sizeDelta = new Vector2(maxWidth - vlg.padding.left - vlg.padding.right, preferredValues.y);

        height = height + preferredValues.y + vlg.spacing;

        // On overflow, the text is cut at a word or line boundary and the next page starts inside
        // this entry. The stored offset is the last kept character, which Truncate leaves as the
        // space or newline where it cut. The Trim below drops that character from this page, and
        // the next page begins with it.
        if (height + vlg.padding.bottom > maxHeight)
        {
            int tmpTextLength = tmp.text.Length;

            Truncate(tmp, preferredValues, height, maxHeight);

            // If Truncate emptied the text of an entry that started at 0, the offset becomes -1,
            // so the whole entry moves to the next page.
            stringUnderIndex = textLengthModifier + tmp.text.Length - 1;
            arrayUnderIndex = arrayIndex;

            // this is designed to handle cases where first line is too big
            if (tmpTextLength == tmp.text.Length)
            {
                // Nothing was cut, so the height is set to make height plus bottom padding exactly
                // equal maxHeight.
                height = maxHeight - vlg.padding.bottom;
            }
        }
        else if (arrayIndex == stringArray.Count - 1)
        {
            stringUnderIndex = textLengthModifier + tmp.text.Length - 1;
            arrayUnderIndex = arrayIndex;
        }

        // Style tags are converted, and leading punctuation and whitespace left from a split are
        // removed; the offsets above were already taken from the untouched text.
        tmp.text = FormatParser.ReplaceStyleTags(tmp.text);
        tmp.text = tmp.text.TrimStart('.', ',', ';', '!', '?', '"').Trim();

        helper.cutoutEffect.Init(isRevealed);

        return new ComponentResult(height);
    }

    void Truncate(TextMeshProUGUI tmp, Vector2 preferredValues, float height, float maxHeight)
    {
        TMP_TextInfo tmi = tmp.GetTextInfo(tmp.text);

        int lineCount = tmi.lineCount;
        averageLineHeight = preferredValues.y / lineCount;

        float extraHeight = height + vlg.padding.bottom - maxHeight;
        int truncatedLines = (int)(extraHeight / averageLineHeight);

        // Every line overflows, so the text is emptied.
        if (truncatedLines >= lineCount)
        {
            tmp.text = "";
            return;
        }
        else if (truncatedLines == 0 || lineCount == 0)
        {
            return;
        }

        int index = tmi.lineInfo[lineCount - truncatedLines].firstVisibleCharacterIndex;
        int lastSentenceIndex = tmp.text.LastIndexOf(" ", index);
        int lastParagraphIndex = tmp.text.LastIndexOf("\n", index);
        int truncateIndex = Mathf.Max(lastParagraphIndex, lastSentenceIndex);
        tmp.text = tmp.text.Substring(0, truncateIndex + 1);
        // Limits the display to the kept line count.
        tmp.maxVisibleLines = lineCount - truncatedLines;
    }

    /// <summary>
    /// Adds an AudioSource object holding the tag's clip to the page and logs and skips a missing
    /// clip; only spacing is added to the height.
    /// </summary>
    ComponentResult AddSoundEffect(string t, float height, bool isOverPage)
    {
        SoundEffect se = FormatParser.ParseSoundEffectFromTag(t);
        AudioClip audioClip = ResourceController.instance.LoadSound(se.sound);

        if (audioClip == null)
        {
            Debug.Log("No audio clip named: " + se.sound);
            return new ComponentResult(height, false);
        }

        GameObject go = Instantiate(passageSoundPrefab);
        AudioSource audioSource = go.GetComponent<AudioSource>();
        audioSource.clip = audioClip;

        children.Add(go);
        go.transform.SetParent(isOverPage ? contentOver.transform : contentUnder.transform, false);

        return new ComponentResult(height + vlg.spacing, false);
    }
    #endregion

    #region COROUTINES
    /// <summary>
    /// Starts the reveal on each child whose cutout effect is not yet revealed, 0.05 seconds apart.
    /// It then polls the children in a circle, counting each visit that finds a revealed effect,
    /// until the count reaches the number started. Only then are the flippers enabled. With nothing
    /// to reveal, the second loop does not run.
    /// </summary>
    IEnumerator RevealComponents()
    {
        Debug.Log("Reveal components!");
        int i = 0;

        int revealCount = 0;
        int completeReveals = 0;

        while (i < children.Count)
        {
            GameObject go = children[i];
            CutoutEffect cutoutEffect = go.GetComponentInChildren<CutoutEffect>();
            if (cutoutEffect != null && cutoutEffect.IsRevealed == false)
            {
                revealCount++;
                cutoutEffect.StartReveal();
                i++;
                yield return new WaitForSeconds(0.05f);
            }
            else
            {
                i++;
                yield return new WaitForSeconds(0.0001f);
            }
        }

        i = 0;
        while (completeReveals < revealCount)
        {
            GameObject go = children[i];
            CutoutEffect cutoutEffect = go.GetComponentInChildren<CutoutEffect>();
            if (cutoutEffect != null && cutoutEffect.IsRevealed)
            {
                completeReveals++;
            }

            i++;
            if (i > children.Count - 1)
            {
                i = 0;
            }
            yield return new WaitForSeconds(0.0001f);
        }

        Debug.Log("ActivateFlippers!");
        ActivateFlippers();
    }
    #endregion

    #region PRIVATE METHODS
    /// <summary>
    /// Back flipping is allowed after page 1. Forward flipping is blocked while a choice, dice,
    /// victory or game-over button is shown, so the reader acts on it first.
    /// </summary>
    void ActivateFlippers()
    {
        if (currentPage > 1)
        {
            backFlipper.interactable = true;
        }
        else
        {
            backFlipper.interactable = false;
        }

        if (IsAnyGameButtonActive())
        {
            topFlipper.interactable = false;
            middleFlipper.interactable = false;
            bottomFlipper.interactable = false;
        }
        else
        {
            topFlipper.interactable = true;
            middleFlipper.interactable = true;
            bottomFlipper.interactable = true;
        }
    }

    /// <summary>
    /// Top and bottom are always disabled; back and middle only when disableBackFlipper is true,
    /// which PreviousPage turns off.
    /// </summary>
    void DisableFlippers(bool disableBackFlipper = true)
    {
        if (disableBackFlipper)
        {
            backFlipper.interactable = false;
            middleFlipper.interactable = false;
        }
        topFlipper.interactable = false;
        bottomFlipper.interactable = false;
    }

    bool IsAnyGameButtonActive()
    {
        return choiceButton.IsActive() || diceButton.IsActive() || victoryButton.IsActive() || gameoverButton.IsActive();
    }

    /// <summary>
    /// Copies the reading position and pagination state into history so ReadStory can restore it or
    /// AutoPlay rebuild it, and tracks the furthest position reached. The lists and the dice table
    /// are copied, so later changes to the live ones leave the saved state alone.
    /// </summary>
    void RecordHistory()
    {        
        history.arrayOverIndex = arrayOverIndex;
        history.stringOverIndex = stringOverIndex;
        
        // The string high-water mark is reset before the array one moves forward, so the check
        // below takes the new offset: highest (3, 120) with position (4, 0) becomes highest (4,
        // 0).
        if (history.arrayOverIndex > history.highestArrayOverIndex)
        {
            history.highestStringOverIndex = -1;
        }

        if (history.arrayOverIndex > history.highestArrayOverIndex)
        {
            history.highestArrayOverIndex = history.arrayOverIndex;
        }

        if (history.arrayOverIndex == history.highestArrayOverIndex && history.stringOverIndex > history.highestStringOverIndex)
        {
            history.highestStringOverIndex = history.stringOverIndex;
        }

        if (oldStringArray != null)
        {
            history.oldStringArray = new List<string>(oldStringArray);
        }
        
        history.ptr = ptr;
        history.revealedIndex = revealedIndex;
        history.revealedPage = revealedPage;
        history.stringArray = new List<string>(stringArray);
        history.pages = new List<Page>(pages);
        history.currentPage = currentPage;
        history.diceRolls = new Hashtable(diceRolls);
        // Font settings are stored because page breaks depend on them, and ReadStory rebuilds when
        // they differ.
        history.fontSize = FontController.instance.fontSize;
        history.fontFamily = FontController.instance.font.name;
    }

    /// <summary>
    /// Follows a link. Unless it is an autolink, the chosen text is appended as an italic entry so
    /// it shows in the running text, and the link name is set true in the $history table of
    /// variables. Victory and gameover open the end screen and post telemetry, and victory also
    /// saves a completed checkpoint. Any other name is looked up as a passage and rendered after
    /// the current entries.
    /// </summary>
    void GotoPassageLink(PassageLink link)
    {

        if (link.Text != "autolink")
        {
            stringArray.Add("<i>" + link.Text + "</i>");
        }

        string name = link.Name;
        ViewController viewController = ViewController.instance;
        GameController gameController = GameController.instance;
        
        ViewEndScreen viewEndScreen = viewController.viewEndScreen as ViewEndScreen;

        // Created on first use so GetHashtable finds a table.
        if (variables["$history"] == null)
        {
            variables["$history"] = new Hashtable();
        }

        variables.GetHashtable("$history")[link.Name] = true;

        // Victory
        if (name.Trim().ToLower() == "victory")
        {
            // The end link names no passage, so the passage reported is the one holding it.
            Passage passage = story.Passages[index];
            Debug.Log("Victory!");
            SoundController.instance.Play("Combat/siege_won", false);
            viewController.ChangeView(viewController.viewEndScreen);
            viewEndScreen.Render(story, variables, true);
            gameController.SaveCheckPoint(story, history, variables, StoryStatus.COMPLETED);
            TelemetryParameters parametersV = new TelemetryParameters();
            parametersV.Add("title", story.data.title);
            parametersV.Add("name", story.Name);
            parametersV.Add("chapter", story.data.chapter);
            parametersV.Add("passage_id", passage.PID);
            parametersV.Add("passage_name", passage.Name);
            Pops.instance.PostTelemetry("chapter_victory", parametersV);
        }
        // Game Over
        else if (name.Trim().ToLower() == "gameover")
        {
            Passage passage = story.Passages[index];
            Debug.Log("Game Over :(");
            SoundController.instance.Play("Combat/siege_lost", false);
            viewController.ChangeView(viewController.viewEndScreen);
            viewEndScreen.Render(story, variables, false);
            TelemetryParameters parametersG = new TelemetryParameters();
            parametersG.Add("title", story.data.title);
            parametersG.Add("name", story.Name);
            parametersG.Add("chapter", story.data.chapter);
            parametersG.Add("passage_id", passage.PID);
            parametersG.Add("passage_name", passage.Name);
            Pops.instance.PostTelemetry("chapter_gameover", parametersG);
        }
        else
        {
            Debug.Log("Clicked passage: " + name);
            Passage passage = story.GetPassageByName(name);
            // An unknown passage name is logged, and no passage is rendered.
            if (passage == null)
            {
                Debug.Log("Bad passage link!");
                return;
            }
            TelemetryParameters parameters = new TelemetryParameters();
            parameters.Add("title", story.data.title);
            parameters.Add("name", story.Name);
            parameters.Add("chapter", story.data.chapter);
            parameters.Add("passage_id", passage.PID);
            parameters.Add("passage_name", name);
            parameters.Add("words", instance.wordCount);
            parameters.Add("time_spent", instance.timeSpent);
            Pops.instance.PostTelemetry("passage_link_click", parameters);
            // PID becomes a zero-based index, and saveOldString keeps the earlier entries ahead of
            // the new passage.
            RenderPassage(passage.PID - 1, true);
        }
    }
    #endregion

    #region TIME SPENT TRACKING
    /// <summary>
    /// Counts seconds on the current passage while the app is in focus and the passage view is
    /// shown. On the frame the passage index changes, the count restarts at 0.
    /// </summary>
    void Update()
    {
        if (Pops.instance == null)
        {
            return;
        }

        if (Pops.instance.IsApplicationInFocus() && oldIndex == index && ViewController.instance.IsInView(ViewController.instance.viewPassage))
        {
            timeSpent = timeSpent + Time.deltaTime;
        }

        if (oldIndex != index)
        {
            timeSpent = 0;
        }

        oldIndex = index;
    }
    #endregion

    #region UTILITIES
    /// <summary>
    /// Clears pagination, reveal state and dice results. currentPage 0 makes the next NextPage
    /// create page 1, while story, history, variables, index and ptr are kept.
    /// </summary>
    void Reset()
    {
        oldStringArray = null;
        stringArray = null;
        pages.Clear();
        diceRolls.Clear();
        currentPage = 0;
        revealedPage = 0;
        revealedIndex = 0;
        arrayOverIndex = 0;
        stringOverIndex = 0;
        arrayUnderIndex = 0;
        stringUnderIndex = 0;
    }
    #endregion
}
