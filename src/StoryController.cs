/*
 * Holds the story being read together with its variables table and history, and starts, resumes or
 * resets reading through Book and GameController checkpoints. Menu clicks arrive through
 * OnClickStory, which uses the story's checkpoint status to choose ContinueStory, BeginStory or,
 * for completed big stories, a reset confirmed in a dialog. Each path sets story, variables and
 * history before calling Book.instance.ReadStory, and GetStoryNodeIndex reads those fields to
 * choose the starting passage. GetCurrentVariables returns the same table that SkillController
 * reads.
 */
using System.Collections;

using UnityEngine;
using UnityEngine.UI;

public class StoryController : MonoBehaviour {

    public static StoryController instance;

	private ViewEndScreen viewEndScreen;
    private ViewMenuStart viewMenuStart;

    private Story story;
    private Sprite[] sprites;
    private ViewController viewController;
    private GameController gameController;
    private Hashtable variables;
    private History history;

    void Awake()
    {
        if (instance == null)
        {
            //If I am the first instance, make me the Singleton
            DontDestroyOnLoad(this);
            instance = this;
        }
        else
        {
            //If a Singleton already exists and you find
            //another reference in scene, destroy it!
            if (this != instance)
                Destroy(this);
        }
    }

    /// <summary>
    /// Needs the ViewController and GameController singletons to exist already, because the other
    /// methods use these cached references.
    /// </summary>
    void Start()
    {

        viewController = ViewController.instance;
        gameController = GameController.instance;
        this.viewEndScreen = viewController.viewEndScreen as ViewEndScreen;
        this.viewMenuStart = viewController.viewMenuStart as ViewMenuStart;
    }

    /// <summary>
    /// Both checkpoint branches restore the same fields and show Continue; a COMPLETED status
    /// changes only the log text. Continue is hidden only when there is no checkpoint at all.
    /// </summary>
    public void LoadLastCheckpoint()
    {
        CheckPoint checkPoint = gameController.GetLastCheckPoint();

        if (checkPoint != null && checkPoint.status != StoryStatus.COMPLETED)
        {
            Debug.Log("We have checkpoint, set current");
            story = checkPoint.story;
            history = checkPoint.history;
            variables = checkPoint.variables;

            viewMenuStart.ShowContinue(true);
        }
        else if (checkPoint != null)
        {
            Debug.Log("We have completed checkpoint, set current");
            story = checkPoint.story;
            history = checkPoint.history;
            variables = checkPoint.variables;

            viewMenuStart.ShowContinue(true);
        }
        else
        {
            viewMenuStart.ShowContinue(false);
       }
    }

    public void BeginStory(Story story)
    {
        CheckPoint checkPoint = gameController.GetPreviousBigCheckPoint(story.Name);
        // The deep clone keeps edits made while reading from changing the earlier checkpoint's
        // table. Without an earlier big checkpoint, the story starts with empty variables.
        variables = checkPoint == null ? new Hashtable() : Utility.DeepClone(checkPoint.variables);
        this.story = story;
        history = new History();

        SoundController.instance.Play("Melodic/playgame");

        viewController.ChangeView(viewController.viewPassage);
        // Runs after story and history are set, because GetStoryNodeIndex reads them; with a fresh
        // history it returns StartNode - 1.
        Book.instance.ReadStory(story, variables, history, GetStoryNodeIndex(), true);
        viewMenuStart.ShowContinue(true);

        // Saves the checkpoint as READING right away, so the next OnClickStory sends this story to
        // ContinueStory.
        gameController.SaveCheckPoint(story, history, variables, StoryStatus.READING);
    }

    public void ContinueStory()
    {
        // With no loaded story, or one already completed, the player is sent to the chapter list
        // instead of resuming.
        if (story == null)
        {
            OnClickNewStory();
            return;
        }

        CheckPoint checkPoint = gameController.GetCheckPoint(story.Name);
        if (checkPoint != null && checkPoint.status == StoryStatus.COMPLETED)
        {
            OnClickNewStory();
            return;
        }

        SoundController.instance.Play("Melodic/playgame");
        viewController.ChangeView(viewController.viewPassage);
        viewMenuStart.ShowContinue(true);
        Book.instance.ReadStory(story, variables, history, GetStoryNodeIndex());
    }

    public void ContinueStory(Story story)
    {
        CheckPoint checkPoint = gameController.GetCheckPoint(story.Name);
        if (checkPoint == null)
        {
            OnClickNewStory();
            return;
        }

        if (checkPoint != null && checkPoint.status == StoryStatus.COMPLETED)
        {
            OnClickNewStory();
            return;
        }

        // Unlike BeginStory, this uses the checkpoint's variables without DeepClone.
        variables = checkPoint.variables;
        history = checkPoint.history;
        this.story = story;
        
        SoundController.instance.Play("Melodic/playgame");
        viewController.ChangeView(viewController.viewPassage);
        viewMenuStart.ShowContinue(true);
        Book.instance.ReadStory(story, variables, history, GetStoryNodeIndex());
    }

    public void DebugResetCurrentStory()
    {
        ResetStory(story);
    }

    public void ResetStory(Story story)
    {
        this.story = story;

        TelemetryParameters dimensions = new TelemetryParameters();
        dimensions.Add("title", story.data.title);
        dimensions.Add("name", story.Name);
        dimensions.Add("chapter", story.data.chapter);
        Pops.instance.PostTelemetry("chapter_reset", dimensions);

        SoundController.instance.Play("Melodic/quitgame");
        viewController.ChangeView(viewController.viewPassage);
        // ResetToChapter runs before the previous big checkpoint is looked up, so the variables
        // come from the state after the reset.
        gameController.ResetToChapter(story.data.chapter);
        CheckPoint checkPoint = gameController.GetPreviousBigCheckPoint(story.Name);
        variables = checkPoint == null ? new Hashtable() : Utility.DeepClone(checkPoint.variables);
        history = new History();

        gameController.SaveCheckPoint(story, history, variables, StoryStatus.READING);
        viewMenuStart.ShowContinue(true);
        Book.instance.ReadStory(story, variables, history, GetStoryNodeIndex(), true);
    }

    /// <summary>
    /// Returns a zero-based passage index: StartNode - 1 when there is no history, otherwise the
    /// PID of the last linked passage minus 1. Example: StartNode 1 gives 0, and a last link to a
    /// passage with PID 12 gives 11.
    /// </summary>
    int GetStoryNodeIndex()
    {
        int index = story.StartNode - 1;

        if (history.passageLinks.Count > 0)
        {
            index = story.GetPassageByName(history.passageLinks[history.passageLinks.Count - 1].Name).PID - 1;
        }

        return index;
    }

    public void OnClickStory(Story story)
    {
        if(story.Type == StoryType.EPUB)
        {
            CheckPoint cp = gameController.GetCheckPoint(story.Name);
            if(cp != null && cp.status == StoryStatus.READING)
            {
                ContinueStory(story);
            }
            else
            {
                BeginStory(story);
            }
        }
        else if(story.Type == StoryType.BIG)
        {
            CheckPoint cp = gameController.GetCheckPoint(story.Name);
            if (cp != null && cp.status == StoryStatus.READING)
            {
                ContinueStory(story);
            }
            else if (cp != null && cp.status == StoryStatus.COMPLETED)
            {
                // Only big stories ask for confirmation when completed. Cancelling does nothing
                // and Restart calls ResetStory, while EPUB and small stories simply begin again.
                ModalController.instance.CreateDialog("Warning!", "Progress will be lost if you restart from this chapter. Please think twice before pressing restart.", "Restart", () => {
                }, () => {
                    ResetStory(story);
                });
            }
            else
            {
                BeginStory(story);
            }
        }
        else if (story.Type == StoryType.SMALL) 
        {
            CheckPoint cp = gameController.GetCheckPoint(story.Name);
            if (cp != null && cp.status == StoryStatus.READING)
            {
                ContinueStory(story);
            }
            else
            {
                BeginStory(story);
            }
        }
    }

    public void OnClickNewStory()
    {
        viewController.ChangeView(viewController.viewChapters);
    }

    /// <summary>
    /// Needs a loaded story; a type not matched here leaves the view unchanged.
    /// </summary>
    public void OnClickBackToSelection()
    {
        if (story.Type == StoryType.SMALL)
        {
            viewController.ChangeView(viewController.viewTales);
        }
        else if (story.Type == StoryType.BIG)
        {
            viewController.ChangeView(viewController.viewChapters);
        }
        else if (story.Type == StoryType.EPUB)
        {
            viewController.ChangeView(viewController.viewEpubs);
        }
    }

    /// <summary>
    /// Null until a story has been begun, continued, reset or restored from a checkpoint.
    /// </summary>
    public Hashtable GetCurrentVariables()
    {
        return variables;
    }
}
