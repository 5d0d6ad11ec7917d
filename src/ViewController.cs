/*
 * Keeps one object that survives scene loads, switches between a fixed set of UI views and keeps a
 * history of visited views for going back. ChangeView exits the current view, appends it to
 * previousViews and enters the target, and reaching rootView empties the history. OnBack first
 * closes an open modal; otherwise it takes the last history entry and returns to it. Update sends
 * the Escape key to OnBack, or to a quit confirmation on the start menu. Start activates every
 * view except the login view so they can set their defaults, and Init deactivates all of them,
 * including the login view.
 */
using System.Collections.Generic;
using UnityEngine;

public class ViewController : MonoBehaviour
{
    // public static reference
    public static ViewController instance;

    // views
    public View viewLogin;
    public View viewRegister;
    public View viewResetPassword;
    public View viewMenuStart;
    public View viewChapters;
    public View viewTales;
    public View viewEpubs;
    public View viewOptions;
    public View viewPassage;
    public View viewEndScreen;
    public View viewInventory;
    public View viewCharacter;
    public View viewRelations;
    public View viewSkills;
    public View viewChronicle;

    public View rootView;

    /// <summary>
    /// Null until the first ChangeView call; OnBack also sets it to null just before re-entering a
    /// view.
    /// </summary>
    private View currentView;
    
    /// <summary>
    /// Used as a stack whose last element is the view that Back returns to; the same view can
    /// appear more than once.
    /// </summary>
    private List<View> previousViews = new List<View>();

    void Awake()
    {
        if (instance == null)
        {
            // if there isn't an instance already create this instance and mark for DontDestroyOnLoad
            DontDestroyOnLoad(this);
            instance = this;
        }
        else if (instance != this)
        {
            // if exists and another version (this) tries to Awake() destroy it, enforce singleton
            Destroy(this);
        }
    }

    void Start()
    {
        // enable all views so that they could set their defaults on init. They will be disabled on init
        viewChapters.SetActive(true);
        viewTales.SetActive(true);
        viewEpubs.SetActive(true);
        viewOptions.SetActive(true);
        viewPassage.SetActive(true);
        viewEndScreen.SetActive(true);
        viewInventory.SetActive(true);
        viewMenuStart.SetActive(true);
        viewRegister.SetActive(true);
        viewResetPassword.SetActive(true);
        viewCharacter.SetActive(true);
        viewRelations.SetActive(true);
        viewSkills.SetActive(true);
        viewChronicle.SetActive(true);
    }

    public void Init()
    {
        // disable all views
        viewLogin.SetActive(false);
        viewChapters.SetActive(false);
        viewTales.SetActive(false);
        viewEpubs.SetActive(false);
        viewOptions.SetActive(false);
        viewPassage.SetActive(false);
        viewEndScreen.SetActive(false);
        viewInventory.SetActive(false);
        viewMenuStart.SetActive(false);
        viewRegister.SetActive(false);
        viewResetPassword.SetActive(false);
        viewCharacter.SetActive(false);
        viewRelations.SetActive(false);
        viewSkills.SetActive(false);
        viewChronicle.SetActive(false);
    }

    public void ChangeView(View view)
    {
        // Selecting the current view again does nothing, so it is neither exited nor added to the
        // history.
        if (view == currentView)
        {
            return;
        }

        // exit the current view
        if (currentView != null)
        {
            currentView.Exit();
            previousViews.Add(currentView);
        }

        // The history is cleared after the append, so arriving at the root leaves it empty even
        // though the previous view was just added.
        if (view == rootView)
        {
            previousViews.Clear();
        }

        // enter the target view
        view.Enter();
        currentView = view;
    }

    public void OnBack()
    {
        ModalController modalController = ModalController.instance;
        if (modalController.IsModalActive())
        {
            modalController.ClosePanel();
            return;
        }

        if (previousViews.Count > 0)
        {
            View viewTarget = previousViews[previousViews.Count - 1];

            // A top entry equal to the current view is dropped, and OnBack recurses to look at the
            // next one.
            if (viewTarget == currentView)
            {
                previousViews.Remove(viewTarget);
                OnBack();
                return;
            }
            else
            {
                // The current view is exited and set to null here so that ChangeView neither exits
                // it a second time nor adds it to the history, which would make Back bounce
                // between two views.
                if (currentView != null)
                {
                    currentView.Exit();
                    currentView = null;
                }
                previousViews.Remove(viewTarget);
                ChangeView(viewTarget);    
            }
        }
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            // handle close button with ESC
            if (currentView == viewMenuStart)
            {
                ModalController modalController = ModalController.instance;
                if (!modalController.IsModalActive()) {
                    // On the start menu, Escape opens a quit confirmation; one callback calls
                    // OnBack and the other quits the application.
                    modalController.CreateDialog("Quit Game", "Do you really want to exit the game?", "Yes", delegate
                    {
                        OnBack();
                    },
                    delegate
                    {
                        Application.Quit();
                    });
                }
                else
                {
                    // When a modal is already open, OnBack closes it instead of opening a second
                    // dialog.
                    OnBack();
                }
            }
            else if (previousViews.Count > 0)
            {
                OnBack();
            }
        }
    }
    
    public bool IsInView(View view)
    {
        return view == currentView;
    }
    
    public View GetPreviousView()
    {
        // Callers must make sure the history is not empty, because index -1 on an empty list
        // throws ArgumentOutOfRangeException.
        return previousViews[previousViews.Count-1];
    }

    public void SetBackView(View view)
    {
        // Replaces the whole history, so the next OnBack returns to this view.
        previousViews.Clear();
        previousViews.Add(view);
    }

}
