/*
 * Builds the whole game scene in code and then runs it. Main points the data folder at GAME_DATA
 * when that is set, calls Build, and only then gives console input and output to ConsoleHost.Run.
 * Build keeps the root inactive while it adds the systems object, the canvas with every view, and
 * an inactive Prefabs holder for templates. Every widget comes from small factory helpers that all
 * create their objects through Node. The root is switched on last, after ViewController's view
 * fields and the overlays exist, so components wake with their references already filled.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// The start: builds in code, inactive, every object the scripts reach through their fields, wires
/// each button, field, slider, dropdown and toggle to the method left for it, then activates the
/// scene as a scene load does and hands over to the console host.
/// GAME_DATA sets the data folder, ACCOUNT_SERVICE the account service address (a format with {0}
/// for the host part, e.g. http://127.0.0.1:8080/{0}/).
/// </summary>
public static class GameStart
{
	public static void Main(string[] args)
	{
		// An unset or empty variable leaves the data path at its default.
		string data = Environment.GetEnvironmentVariable("GAME_DATA");
		if (!string.IsNullOrEmpty(data))
			Application.persistentDataPath = data;

		// Build has to finish before the host runs, because the host works on the scene that Build
		// returns.
		Build(Environment.GetEnvironmentVariable("ACCOUNT_SERVICE"));
		ConsoleHost.Run(Console.In, Console.Out);
	}

	/// <summary>
	/// Inactive holder for every template object. Build assigns it before any helper that uses it
	/// as a parent (StoryListItem, Panel, Divider, BuildBook). Calling those helpers before Build
	/// would pass a null parent to Node and throw.
	/// </summary>
	static GameObject prefabs;

	/// <summary>
	/// Builds and activates the scene; accountService (may be empty) is the service address format.
	/// </summary>
	public static GameObject Build(string accountService)
	{
		// A null or empty argument keeps whatever address Pops already holds.
		if (!string.IsNullOrEmpty(accountService))
			Pops.serviceAddress = accountService;

		GameObject scene = new GameObject("Scene");
		// Unity defers Awake on components added under an inactive object, so nothing wakes until
		// the root is activated at the end of Build.
		scene.SetActive(false);
		prefabs = Node("Prefabs", scene);
		// Prefabs is switched off on its own as well, so it stays inactive after the root turns on
		// and its templates never wake themselves.
		prefabs.SetActive(false);

		Camera camera = Node("Main Camera", scene).AddComponent<Camera>();
		camera.gameObject.AddComponent<CameraController>();

		GameObject systems = Node("Systems", scene);
		systems.AddComponent<Pops>();
		systems.AddComponent<PopsInventory>();
		GameController gameController = systems.AddComponent<GameController>();
		systems.AddComponent<ResourceController>();
		StoryController storyController = systems.AddComponent<StoryController>();
		systems.AddComponent<SkillController>();
		systems.AddComponent<TraitController>();
		systems.AddComponent<RelationController>();
		systems.AddComponent<DamageController>();
		StoreController storeController = systems.AddComponent<StoreController>();
		SoundController sound = systems.AddComponent<SoundController>();
		FontController fonts = systems.AddComponent<FontController>();
		systems.AddComponent<AppStart>();

		// The effect sources get a null clip, which skips the resource load and leaves them with
		// no clip.
		sound.music = Audio(systems, "Music", "Music/01_Main_Title");
		sound.click1 = Audio(systems, "Click", "Melodic/menuclick");
		sound.effect = Audio(systems, "Effect", null);
		sound.effectLoop = Audio(systems, "EffectLoop", null);
		// The list order matches the FontFamily dropdown options below, with Serif at index 0 and
		// Sans at 1. The default font is therefore Serif.
		fonts.fonts = new List<TMP_FontAsset> { Font("SerifSDF", "Serif"), Font("SansSDF", "Sans") };
		fonts.font = fonts.fonts[0];

		// The canvas and the views take the screen size at the moment Build runs.
		GameObject canvas = Node("Canvas", scene, Screen.width, Screen.height);
		canvas.AddComponent<Canvas>();
		GameObject views = Node("Views", canvas, Screen.width, Screen.height);
		ViewController viewController = views.AddComponent<ViewController>();

		// Start menu
		ViewMenuStart menu = MakeView<ViewMenuStart>(views, "MenuStart");
		menu.startButton = MakeButton(menu.gameObject, "StartButton", "Start", storyController.OnClickNewStory);
		menu.continueButton = MakeButton(menu.gameObject, "ContinueButton", "Continue", storyController.ContinueStory);
		menu.chaptersButton = MakeButton(menu.gameObject, "ChaptersButton", "Chapters", storyController.OnClickNewStory);
		// A lambda is needed here because viewController.viewTales is still null at this point and
		// is only assigned further down. The lambda reads the field when the button is clicked,
		// not when Build runs.
		MakeButton(menu.gameObject, "TalesButton", "Tales", () => viewController.ChangeView(viewController.viewTales));
		MakeButton(menu.gameObject, "StoreButton", "Store", () => viewController.ChangeView(viewController.viewEpubs));
		MakeButton(menu.gameObject, "OptionsButton", "Options", () => viewController.ChangeView(viewController.viewOptions));
		MakeButton(menu.gameObject, "LoginButton", "Log in", () => viewController.ChangeView(viewController.viewLogin));
		GameObject feed = Node("NewsFeed", menu.gameObject);
		NewsFeedController news = feed.AddComponent<NewsFeedController>();
		// The news button gets no label of its own. Its text is the NewsText child made on the
		// next line. Neither news button is given a click handler here.
		news.newsButton = MakeButton(feed, "NewsButton", null, null);
		news.feedText = Label(news.newsButton.gameObject, "NewsText", string.Empty);
		news.toggleButton = MakeButton(feed, "NewsToggle", "News", null);

		// Log in, register, reset password
		ViewLogin login = MakeView<ViewLogin>(views, "Login");
		login.email = MakeInput(login.gameObject, "Email");
		login.password = MakeInput(login.gameObject, "Password");
		login.loginButton = MakeButton(login.gameObject, "LoginButton", "Log in", login.Login);
		login.errorMessage = Label(login.gameObject, "LoginError", string.Empty);
		Toggle sandbox = Node("SandboxToggle", login.gameObject).AddComponent<Toggle>();
		// The toggle's bool is passed straight to login.ToggleSandbox.
		sandbox.onValueChanged.AddPersistentListener(login.ToggleSandbox);
		MakeButton(login.gameObject, "RegisterButton", "Create account", () => viewController.ChangeView(viewController.viewRegister));
		MakeButton(login.gameObject, "ForgotButton", "Forgot password", () => viewController.ChangeView(viewController.viewResetPassword));
		MakeButton(login.gameObject, "BackButton", "Back to game", login.BackToGame);

		ViewRegister register = MakeView<ViewRegister>(views, "Register");
		register.emailInput = MakeInput(register.gameObject, "RegisterEmail");
		register.passwordInput = MakeInput(register.gameObject, "RegisterPassword");
		register.confirmPasswordInput = MakeInput(register.gameObject, "ConfirmPassword");
		// These dropdowns are created with no options and no handler.
		register.languageDropdown = MakeDropdown(register.gameObject, "Language", null, null);
		register.countryDropdown = MakeDropdown(register.gameObject, "Country", null, null);
		register.yearDropdown = MakeDropdown(register.gameObject, "Year", null, null);
		register.monthDropdown = MakeDropdown(register.gameObject, "Month", null, null);
		register.dayDropdown = MakeDropdown(register.gameObject, "Day", null, null);
		// No listener is attached to the create button here.
		register.registerButton = MakeButton(register.gameObject, "CreateButton", "Create account", null);
		register.errorMessage = Label(register.gameObject, "RegisterError", string.Empty);
		register.csvLanguageCodes = "en\nfr\nde";
		register.csvLanguageLocale = "English\nFrançais\nDeutsch";
		register.csvCountryCodes = "GB\nFR\nDE\nSE";
		register.csvCountryLocale = "United Kingdom\nFrance\nGermany\nSweden";
		MakeButton(register.gameObject, "BackButton", "Back", viewController.OnBack);

		ViewResetPassword reset = MakeView<ViewResetPassword>(views, "ResetPassword");
		reset.email = MakeInput(reset.gameObject, "ResetEmail");
		reset.button = MakeButton(reset.gameObject, "SendButton", "Send reset email", null);
		MakeButton(reset.gameObject, "BackButton", "Back", viewController.OnBack);

		// Story lists
		ViewChapters chapters = MakeList<ViewChapters>(views, "Chapters", viewController);
		ViewTales tales = MakeList<ViewTales>(views, "Tales", viewController);
		// The store view is assembled by hand with the same list and template fields, plus a
		// Restore purchases button.
		ViewEpubs epubs = MakeView<ViewEpubs>(views, "Store");
		epubs.storiesContent = Node("StoreList", epubs.gameObject, 600, 1000);
		epubs.bigStoryPrefab = StoryListItem();
		MakeButton(epubs.gameObject, "RestoreButton", "Restore purchases", storeController.Restore);
		MakeButton(epubs.gameObject, "BackButton", "Back", viewController.OnBack);

		// Options
		ViewOptions options = MakeView<ViewOptions>(views, "Options");
		// The font size slider runs from 0 to 1, and its float value is passed to
		// OnChangeFontSize.
		fonts.fontSizeSlider = MakeSlider(options.gameObject, "FontSize", 0, 1, fonts.OnChangeFontSize);
		fonts.fontTypeDropdown = MakeDropdown(options.gameObject, "FontFamily", new[] { "Serif", "Sans" }, fonts.OnChangeFontFamily);
		sound.masterVolumeSlider = MakeSlider(options.gameObject, "MasterVolume", 0, 1, sound.OnChangeMasterVolume);
		sound.musicVolumeSlider = MakeSlider(options.gameObject, "MusicVolume", 0, 1, sound.OnChangeMusicVolume);
		sound.effectVolumeSlider = MakeSlider(options.gameObject, "EffectVolume", 0, 1, sound.OnChangeEffectVolume);
		// With a 0 to 5 range and whole numbers switched on, the slider can only send 0, 1, 2, 3,
		// 4 or 5 to SetQualityLevel.
		gameController.qualitySlider = MakeSlider(options.gameObject, "Quality", 0, 5, gameController.SetQualityLevel);
		gameController.qualitySlider.wholeNumbers = true;
		MakeButton(options.gameObject, "SupportButton", "Support", gameController.OpenSupportUrl);
		MakeButton(options.gameObject, "FacebookButton", "Facebook", gameController.OpenFacebookUrl);
		MakeButton(options.gameObject, "TwitterButton", "Twitter", gameController.OpenTwitterUrl);
		MakeButton(options.gameObject, "ForumButton", "Forum", gameController.OpenForumUrl);
		MakeButton(options.gameObject, "GoogleButton", "Google", gameController.OpenGoogleUrl);
		// This Back uses the options view's own OnBack, not viewController.OnBack like the other
		// views.
		MakeButton(options.gameObject, "BackButton", "Back", options.OnBack);

		// Reading
		ViewPassage passage = MakeView<ViewPassage>(views, "Passage");
		passage.gameObject.AddComponent<CanvasGroup>();
		// The canvas is passed in so each page flipper can take its Canvas component.
		BuildBook(passage.gameObject, canvas);
		GameObject passageMenu = Node("PassageMenu", passage.gameObject);
		PassageMenuController menuController = passageMenu.AddComponent<PassageMenuController>();
		// The menu's animation starts in its closed state.
		passageMenu.GetComponent<Animator>().SetTrigger("hide");
		MakeButton(passage.gameObject, "MenuButton", "Menu", menuController.Toggle);
		MakeButton(passageMenu, "SkillsButton", "Skills", () => viewController.ChangeView(viewController.viewSkills));
		MakeButton(passageMenu, "CharacterButton", "Character", () => viewController.ChangeView(viewController.viewCharacter));
		MakeButton(passageMenu, "RelationsButton", "Relations", () => viewController.ChangeView(viewController.viewRelations));
		MakeButton(passageMenu, "ChronicleButton", "Chronicle", () => viewController.ChangeView(viewController.viewChronicle));
		MakeButton(passageMenu, "InventoryButton", "Inventory", () => viewController.ChangeView(viewController.viewInventory));
		MakeButton(passageMenu, "PassageOptionsButton", "Options", () => viewController.ChangeView(viewController.viewOptions));
		MakeButton(passageMenu, "SelectionButton", "Back to selection", storyController.OnClickBackToSelection);
		GameObject smudge = Node("InkSmudge", passage.gameObject);
		smudge.AddComponent<Image>();
		// The smudge object holds both the RemoveInkSmudge component and the button that calls it.
		MakeButton(smudge, "SmudgeButton", null, smudge.AddComponent<RemoveInkSmudge>().RemoveSmudge);

		ViewEndScreen end = MakeView<ViewEndScreen>(views, "EndScreen");
		end.endTitle = Tmp(end.gameObject, "EndTitle", string.Empty);
		end.victoryImage = MakeImage(end.gameObject, "VictoryImage");
		end.deathImage = MakeImage(end.gameObject, "DeathImage");
		// The end screen's four navigation buttons get no listener here. Only the plain Back
		// button is wired, to OnClickBackToSelection.
		end.nextChapterButton = MakeButton(end.gameObject, "NextChapterButton", "Next chapter", null);
		end.returnToCheckpointButton = MakeButton(end.gameObject, "CheckpointButton", "Return to checkpoint", null);
		end.resetButton = MakeButton(end.gameObject, "RestartButton", "Restart chapter", null);
		end.menuButton = MakeButton(end.gameObject, "EndMenuButton", "Back to chapters", null);
		MakeButton(end.gameObject, "BackButton", "Back", storyController.OnClickBackToSelection);

		// Stat views
		ViewInventory inventory = MakeView<ViewInventory>(views, "Inventory");
		inventory.inventoryContainer = Node("InventoryList", inventory.gameObject);
		// The item template lives under the inactive Prefabs holder, not in the list container.
		inventory.itemPrefab = Node("InventoryItem", prefabs);
		inventory.itemPrefab.AddComponent<Text>();
		MakeButton(inventory.gameObject, "BackButton", "Back", viewController.OnBack);

		ViewCharacter character = MakeView<ViewCharacter>(views, "Character");
		character.characterImage = MakeImage(character.gameObject, "CharacterImage");
		character.weaponImage = MakeImage(character.gameObject, "WeaponImage");
		character.weaponText = Tmp(character.gameObject, "Weapon", string.Empty);
		character.traitContainer = Node("TraitList", character.gameObject);
		character.traitDescription = Tmp(character.gameObject, "TraitDescription", string.Empty);
		character.traitPrefab = Node("TraitBar", prefabs);
		TraitBarHelper trait = character.traitPrefab.AddComponent<TraitBarHelper>();
		trait.name = Label(character.traitPrefab, "TraitName", string.Empty);
		trait.image = MakeImage(character.traitPrefab, "TraitIcon");
		character.traitPrefab.AddComponent<Button>().onClick.AddPersistentListener(trait.ShowDescription);
		MakeButton(character.gameObject, "BackButton", "Back", viewController.OnBack);

		ViewRelations relations = MakeView<ViewRelations>(views, "Relations");
		relations.relationContainer = Node("RelationList", relations.gameObject);
		relations.retinuePrefab = Node("RetinueBar", prefabs);
		RetinueBarHelper retinue = relations.retinuePrefab.AddComponent<RetinueBarHelper>();
		retinue.strengthText = Tmp(relations.retinuePrefab, "Strength", string.Empty);
		retinue.moraleText = Tmp(relations.retinuePrefab, "Morale", string.Empty);
		retinue.dropDown = Node("RetinueDetails", relations.retinuePrefab);
		retinue.dropDownButton = MakeButton(relations.retinuePrefab, "RetinueToggle", "Details", retinue.ToggleDropDown);
		relations.relationPrefab = Node("RelationBar", prefabs);
		RelationBarHelper relation = relations.relationPrefab.AddComponent<RelationBarHelper>();
		relation.full_name = Tmp(relations.relationPrefab, "RelationName", string.Empty);
		relation.short_description = Tmp(relations.relationPrefab, "RelationDescription", string.Empty);
		relation.image = MakeImage(relations.relationPrefab, "RelationPortrait");
		relation.barFill = MakeImage(relations.relationPrefab, "RelationBarFill");
		relation.sightedFill = MakeImage(relations.relationPrefab, "RelationSightedFill");
		relation.dropDownButton = MakeButton(relations.relationPrefab, "StatusToggle", "Status", relation.ToggleDropDown);
		relation.dropDown = Node("StatusList", relations.relationPrefab);
		// The status list starts hidden until ToggleDropDown is used.
		relation.dropDown.SetActive(false);
		relation.eventPrefab = Node("RelationStatus", prefabs);
		RelationBarStatusHelper status = relation.eventPrefab.AddComponent<RelationBarStatusHelper>();
		status.icon = MakeImage(relation.eventPrefab, "StatusIcon");
		status.description = Tmp(relation.eventPrefab, "StatusText", string.Empty);
		relation.dividerPrefab = Divider();
		relation.sightedColorPositive = new Color(0.2f, 0.7f, 0.2f);
		relation.sightedColorNegative = new Color(0.8f, 0.2f, 0.2f);
		MakeButton(relations.gameObject, "BackButton", "Back", viewController.OnBack);

		ViewSkills skills = MakeView<ViewSkills>(views, "Skills");
		skills.skillContainer = Node("SkillList", skills.gameObject);
		skills.skillPrefab = Node("SkillBar", prefabs);
		SkillBarHelper skill = skills.skillPrefab.AddComponent<SkillBarHelper>();
		skill.full_name = Label(skills.skillPrefab, "SkillName", string.Empty);
		skill.image = MakeImage(skills.skillPrefab, "SkillIcon");
		skill.barFill = MakeImage(skills.skillPrefab, "SkillBarFill");
		skill.sightedFill = MakeImage(skills.skillPrefab, "SkillSightedFill");
		skill.dropDownButton = MakeButton(skills.skillPrefab, "SkillToggle", "About", skill.ToggleDropDown);
		skill.dropDown = Node("SkillDetails", skills.skillPrefab);
		// The skill details start hidden. The description text sits inside them, so it shows only
		// when the section is open.
		skill.dropDown.SetActive(false);
		skill.description = Label(skill.dropDown, "SkillDescription", string.Empty);
		skill.sightedColorPositive = relation.sightedColorPositive;
		skill.sightedColorNegative = relation.sightedColorNegative;
		MakeButton(skills.gameObject, "BackButton", "Back", viewController.OnBack);

		ViewChronicle chronicle = MakeView<ViewChronicle>(views, "Chronicle");
		chronicle.logContainer = Node("ChronicleList", chronicle.gameObject);
		chronicle.logPrefab = Node("ChronicleEntry", prefabs);
		Tmp(chronicle.logPrefab, "EntryText", string.Empty);
		chronicle.dividerPrefab = Divider();
		MakeButton(chronicle.gameObject, "BackButton", "Back", viewController.OnBack);

		// Filled only after every view exists. The menu and passage lambdas above read these
		// fields at click time.
		viewController.viewMenuStart = menu;
		viewController.viewLogin = login;
		viewController.viewRegister = register;
		viewController.viewResetPassword = reset;
		viewController.viewChapters = chapters;
		viewController.viewTales = tales;
		viewController.viewEpubs = epubs;
		viewController.viewOptions = options;
		viewController.viewPassage = passage;
		viewController.viewEndScreen = end;
		viewController.viewInventory = inventory;
		viewController.viewCharacter = character;
		viewController.viewRelations = relations;
		viewController.viewSkills = skills;
		viewController.viewChronicle = chronicle;
		// The start menu is the root view.
		viewController.rootView = menu;

		// Dialog and loading screen, drawn over the views
		ModalController modal = Node("Modal", canvas).AddComponent<ModalController>();
		// The dialog panel starts inactive, so ModalController.IsModalActive returns false until
		// CreateDialog shows it.
		modal.panel = Node("Dialog", modal.gameObject);
		modal.panel.SetActive(false);
		modal.title = Label(modal.panel, "DialogTitle", string.Empty);
		modal.message = Label(modal.panel, "DialogMessage", string.Empty);
		modal.closeButton = MakeButton(modal.panel, "CloseButton", "Close", null);
		modal.confirmButton = MakeButton(modal.panel, "ConfirmButton", null, null);
		// The confirm button was created without a label, so this text is its only child text, and
		// CreateDialog rewrites it.
		modal.confirmLabel = Label(modal.confirmButton.gameObject, "ConfirmLabel", string.Empty);

		LoadingScreenController loading = Node("Loading", canvas).AddComponent<LoadingScreenController>();
		loading.loadingScreen = Node("LoadingScreen", loading.gameObject);
		loading.loadingScreen.AddComponent<CanvasGroup>();
		loading.spinner = MakeImage(loading.loadingScreen, "Spinner");
		// The loading screen's title is empty at build time.
		loading.titleText = Tmp(loading.loadingScreen, "LoadingText", string.Empty);

		// Activation wakes every component at once, singletons included. The Prefabs templates
		// stay asleep because their holder is still inactive.
		scene.SetActive(true);
		return scene;
	}

	/// <summary>
	/// Builds the book page, its three action buttons, the choice and dice panels, the passage
	/// element templates and the page-turn sheets, then attaches them all to one Book.
	/// </summary>
	static void BuildBook(GameObject passage, GameObject canvas)
	{
		// 800 by 1100 is the size shared by the book, its two page layers, each flipper sheet and
		// the back sheet.
		GameObject bookObject = Node("Book", passage, 800, 1100);
		bookObject.AddComponent<AudioSource>().clip = Resources.Load<AudioClip>(ResourceController.PATH_BASIC_SOUNDS + "effects/pageturn");
		Book book = bookObject.AddComponent<Book>();
		book.book = bookObject;
		book.contentOver = Node("PageOver", bookObject, 800, 1100);
		VerticalLayoutGroup layout = book.contentOver.AddComponent<VerticalLayoutGroup>();
		// Padding of 40 on each side of the 800-wide page leaves 720 units, which is the width Tmp
		// gives every text block.
		layout.padding = new RectOffset(40, 40, 40, 40);
		layout.spacing = 10;
		book.contentUnder = Node("PageUnder", bookObject, 800, 1100);

		// Victory and game over both call OnEndChapter.
		book.diceButton = ActionButton(passage, "DiceButton", "Roll the dice", book.DoDiceRoll);
		book.victoryButton = ActionButton(passage, "VictoryButton", "Victory", book.OnEndChapter);
		book.gameoverButton = ActionButton(passage, "GameOverButton", "Game over", book.OnEndChapter);

		ChoiceScript choices = Node("ChoicePanel", passage).AddComponent<ChoiceScript>();
		choices.book = book;
		choices.prefix = Tmp(choices.gameObject, "ChoicePrompt", string.Empty);
		choices.choiceContainer = Node("Choices", choices.gameObject);
		// The choice template is a button under Prefabs with a ChoiceText child. It has no handler
		// here.
		choices.choicePrefab = MakeButton(prefabs, "Choice", null, null).gameObject;
		Tmp(choices.choicePrefab, "ChoiceText", string.Empty);
		choices.dividerPrefab = Divider();
		choices.choiceList = new List<GameObject>();
		book.choiceScript = choices;
		// This button is created after the choice panel because its handler is a method of that
		// panel.
		book.choiceButton = ActionButton(passage, "ChoiceButton", "Make a choice", choices.ToggleChoicePanel);

		DiceRollScript dice = Node("DiceRoll", passage).AddComponent<DiceRollScript>();
		dice.dice1 = MakeImage(dice.gameObject, "Dice1");
		dice.dice2 = MakeImage(dice.gameObject, "Dice2");
		dice.dice3 = MakeImage(dice.gameObject, "Dice3");
		dice.targetDice = MakeImage(dice.gameObject, "TargetDice");
		dice.text = Tmp(dice.gameObject, "DiceText", string.Empty);
		// All five dice sprites are separate sprites over the same placeholder texture, rect and
		// pivot.
		Sprite face = Resources.Load<Sprite>(ResourceController.PATH_BASIC_SPRITES + "placeholder");
		dice.diceSprites = new List<Sprite>();
		for (int i = 0; i < 5; i++)
			dice.diceSprites.Add(Sprite.Create(face.texture, face.rect, face.pivot));
		book.diceRoll = dice;

		// Both shaders are looked up once and passed to every Cutout below.
		Shader cutout = Shader.Find("UI/Cutout");
		Shader cutoutMasked = Shader.Find("UI/Cutout Masked");
		GameObject text = Node("PassageText", prefabs);
		PassageTextHelper textHelper = text.AddComponent<PassageTextHelper>();
		textHelper.tmp = Tmp(text, "Text", string.Empty);
		textHelper.cutoutEffect = Cutout(text, cutout, cutoutMasked);
		book.tmpPrefab = text;

		// Each passage element template has its preferred height in its layout. Photos are 300,
		// relations 200, and skill, retinue and damage are 120 each.
		GameObject photo = Panel("PassagePhoto", 300);
		PassagePhotoHelper photoHelper = photo.AddComponent<PassagePhotoHelper>();
		photoHelper.photo = MakeImage(photo, "Photo");
		photoHelper.cutoutEffect = Cutout(photo, cutout, cutoutMasked);
		book.imagePrefabs = new List<GameObject> { photo };

		GameObject skill = Panel("PassageSkill", 120);
		PassageSkillHelper skillHelper = skill.AddComponent<PassageSkillHelper>();
		skillHelper.icon = MakeImage(skill, "SkillIcon");
		skillHelper.skillUpText = Tmp(skill, "SkillText", string.Empty);
		skillHelper.cutoutEffect = Cutout(skill, cutout, cutoutMasked);
		book.passageSkillPrefab = skill;

		GameObject relation = Panel("PassageRelation", 200);
		PassageRelationHelper relationHelper = relation.AddComponent<PassageRelationHelper>();
		relationHelper.portrait = MakeImage(relation, "Portrait");
		relationHelper.flavour = Tmp(relation, "Flavour", string.Empty);
		relationHelper.cutoutEffect = Cutout(relation, cutout, cutoutMasked);
		book.passageRelationPrefab = relation;

		GameObject retinue = Panel("PassageRetinue", 120);
		PassageRetinueHelper retinueHelper = retinue.AddComponent<PassageRetinueHelper>();
		retinueHelper.icon = MakeImage(retinue, "RetinueIcon");
		retinueHelper.retinueUpText = Tmp(retinue, "RetinueText", string.Empty);
		retinueHelper.cutoutEffect = Cutout(retinue, cutout, cutoutMasked);
		book.passageRetinuePrefab = retinue;

		GameObject damage = Panel("PassageDamage", 120);
		PassageDamageHelper damageHelper = damage.AddComponent<PassageDamageHelper>();
		damageHelper.icon = MakeImage(damage, "DamageIcon");
		damageHelper.damageTypeText = Tmp(damage, "DamagePart", string.Empty);
		damageHelper.damageValueText = Tmp(damage, "DamageValue", string.Empty);
		damageHelper.cutoutEffect = Cutout(damage, cutout, cutoutMasked);
		book.passageDamagePrefab = damage;

		book.passageSoundPrefab = Node("PassageSound", prefabs);
		book.passageSoundPrefab.AddComponent<AudioSource>();

		// All three sheets are pinned to the book's right edge. They sit at the top (1), middle
		// (0.5) and bottom (0) anchor heights.
		book.topFlipper = Flipper(passage, canvas, book, "TopSheet", 1f);
		book.middleFlipper = Flipper(passage, canvas, book, "MiddleSheet", 0.5f);
		book.bottomFlipper = Flipper(passage, canvas, book, "BottomSheet", 0f);
		// The back sheet drives the middle flipper.
		book.backFlipper = Node("BackSheet", passage, 800, 1100).AddComponent<FlipBackScript>();
		book.backFlipper.flipper = book.middleFlipper;
	}

	/// <summary>
	/// Makes one page sheet pinned at the right edge at the height anchorY, with its hidden
	/// under-page, centre dot and shadow. Its backside is created under the passage rather than
	/// inside the sheet, and a FollowMovement component keeps it on the sheet.
	/// </summary>
	static FlipScript Flipper(GameObject passage, GameObject canvas, Book book, string name, float anchorY)
	{
		GameObject sheet = Node(name, passage, 800, 1100);
		RectTransform rt = (RectTransform)sheet.transform;
		rt.anchorMin = new Vector2(1, anchorY);
		rt.anchorMax = new Vector2(1, anchorY);
		FlipScript flipper = sheet.AddComponent<FlipScript>();
		flipper.canvas = canvas.GetComponent<Canvas>();
		flipper.book = book;
		flipper.pageUnder = Node(name + "Under", sheet);
		// The under-page, the shadow and the backside all start inactive.
		flipper.pageUnder.SetActive(false);
		flipper.centerDot = Node(name + "Center", sheet);
		flipper.backsideShadow = MakeImage(sheet, name + "Shadow");
		flipper.backsideShadow.gameObject.SetActive(false);
		flipper.backside = Node(name + "Backside", passage, 800, 1100);
		flipper.backside.AddComponent<FollowMovement>().target = sheet;
		flipper.backside.SetActive(false);
		return flipper;
	}

	/// <summary>
	/// The shared setup for story list views: a 600 by 1000 list node named after the view, a story
	/// item template and a Back button to viewController.OnBack.
	/// </summary>
	static T MakeList<T>(GameObject views, string name, ViewController viewController) where T : ViewTales
	{
		T view = MakeView<T>(views, name);
		view.storiesContent = Node(name + "List", view.gameObject, 600, 1000);
		view.bigStoryPrefab = StoryListItem();
		MakeButton(view.gameObject, "BackButton", "Back", viewController.OnBack);
		return view;
	}

	/// <summary>
	/// Each call adds a new story template under Prefabs, so Chapters, Tales and Store each get
	/// their own copy. AdjustImageSize gets the cover image. Once it has a target and a sprite, it
	/// sets the image to the target's width and scales the height by the sprite's ratio. Example: a
	/// 600-wide target and a 300 by 450 sprite give 600 by 900.
	/// </summary>
	static GameObject StoryListItem()
	{
		GameObject item = Node("StoryItem", prefabs);
		StoryListItemHelper helper = item.AddComponent<StoryListItemHelper>();
		helper.button = item.AddComponent<Button>();
		helper.image = MakeImage(item, "Cover");
		helper.lockImage = MakeImage(item, "Lock");
		helper.text = Tmp(item, "Title", string.Empty);
		helper.adjustImageSize = item.AddComponent<AdjustImageSize>();
		helper.adjustImageSize.image = helper.image;
		return item;
	}

	/// <summary>
	/// A passage element template under Prefabs with a preferred layout height and a Button.
	/// </summary>
	static GameObject Panel(string name, float height)
	{
		GameObject panel = Node(name, prefabs);
		panel.AddComponent<LayoutElement>().preferredHeight = height;
		panel.AddComponent<Button>();
		return panel;
	}

	/// <summary>
	/// Adds a Cutout child to the parent and hands both shaders to its CutoutEffect.
	/// </summary>
	static CutoutEffect Cutout(GameObject parent, Shader shader, Shader shaderWithMask)
	{
		CutoutEffect effect = Node("Cutout", parent).AddComponent<CutoutEffect>();
		effect.image = effect.GetComponent<Image>();
		effect.shader = shader;
		effect.shaderWithMask = shaderWithMask;
		return effect;
	}

	static GameObject Divider()
	{
		// Each call makes another Divider template under Prefabs. There are three calls, one each
		// for relations, the chronicle and choices.
		return MakeImage(prefabs, "Divider").gameObject;
	}

	/// <summary>
	/// The click handler is attached through the Button fetched from the helper's object. The label
	/// is a child named after the button.
	/// </summary>
	static ActionButtonHelper ActionButton(GameObject parent, string name, string label, UnityAction onClick)
	{
		ActionButtonHelper helper = Node(name, parent).AddComponent<ActionButtonHelper>();
		helper.GetComponent<Button>().onClick.AddPersistentListener(onClick);
		Label(helper.gameObject, name + "Label", label);
		return helper;
	}

	// Views start inactive; ViewController.Start switches them on so they set their defaults.
	static T MakeView<T>(GameObject views, string name) where T : View
	{
		GameObject view = Node(name, views, Screen.width, Screen.height);
		view.SetActive(false);
		return view.AddComponent<T>();
	}

	/// <summary>
	/// A width and height of 0 give a zero sizeDelta. Parenting with worldPositionStays false keeps
	/// the object's local values as they are instead of converting them from world space.
	/// </summary>
	static GameObject Node(string name, GameObject parent, float width = 0, float height = 0)
	{
		GameObject go = new GameObject(name);
		go.transform.SetParent(parent.transform, false);
		((RectTransform)go.transform).sizeDelta = new Vector2(width, height);
		return go;
	}

	static Text Label(GameObject parent, string name, string text)
	{
		Text label = Node(name, parent).AddComponent<Text>();
		label.text = text;
		return label;
	}

	static TextMeshProUGUI Tmp(GameObject parent, string name, string text)
	{
		// Every TextMeshPro block is 720 wide, which matches the padded page width in BuildBook.
		TextMeshProUGUI tmp = Node(name, parent, 720, 0).AddComponent<TextMeshProUGUI>();
		tmp.text = text;
		return tmp;
	}

	static Image MakeImage(GameObject parent, string name)
	{
		return Node(name, parent).AddComponent<Image>();
	}

	static Button MakeButton(GameObject parent, string name, string label, UnityAction onClick)
	{
		// A null label adds no child text, and a null onClick adds no listener. Buttons made with
		// nulls are wired elsewhere, or their text is added by the caller.
		Button button = Node(name, parent).AddComponent<Button>();
		if (label != null)
			Label(button.gameObject, name + "Label", label);
		if (onClick != null)
			button.onClick.AddPersistentListener(onClick);
		return button;
	}

	static InputField MakeInput(GameObject parent, string name)
	{
		return Node(name, parent).AddComponent<InputField>();
	}

	static Slider MakeSlider(GameObject parent, string name, float min, float max, UnityAction<float> onChange)
	{
		// Min and max are set before the listener is attached. Every caller here passes a handler.
		Slider slider = Node(name, parent).AddComponent<Slider>();
		slider.minValue = min;
		slider.maxValue = max;
		slider.onValueChanged.AddPersistentListener(onChange);
		return slider;
	}

	static Dropdown MakeDropdown(GameObject parent, string name, string[] options, UnityAction<int> onChange)
	{
		Dropdown dropdown = Node(name, parent).AddComponent<Dropdown>();
		// Null options leave the dropdown empty. Otherwise the options are added in array order,
		// so index 0 is the first string.
		if (options != null)
		{
			foreach (string option in options)
				dropdown.options.Add(new Dropdown.OptionData(option));
		}
		if (onChange != null)
			dropdown.onValueChanged.AddPersistentListener(onChange);
		return dropdown;
	}

	static AudioSource Audio(GameObject parent, string name, string clip)
	{
		AudioSource source = Node(name, parent).AddComponent<AudioSource>();
		// The clip name is appended to ResourceController.PATH_BASIC_SOUNDS. A null name skips the
		// load entirely.
		if (clip != null)
			source.clip = Resources.Load<AudioClip>(ResourceController.PATH_BASIC_SOUNDS + clip);
		return source;
	}

	static TMP_FontAsset Font(string name, string family)
	{
		// Makes an in-memory font asset that carries only an asset name and a family name.
		TMP_FontAsset font = new TMP_FontAsset { name = name };
		font.fontInfo.Name = family;
		return font;
	}
}
