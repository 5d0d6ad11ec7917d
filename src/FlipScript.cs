/*
 * Drives the drag-to-turn animation of one book page. A drag claims the static activeFlipper, so
 * only one page moves at a time. OnDrag only records the pointer, and Update eases the page toward
 * it through UpdateDraggables, which also rotates the page and centre dot via UpdateCenterDot. On
 * release OnEndDrag picks Flip or Revert, and Update eases to that end point while shaping the
 * backside shadow. Reset then frees activeFlipper, and reaching the −2 × bookWidth end point calls
 * book.NextPage.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Script for an individual paper on the book.
/// </summary>
public class FlipScript : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    // ##### PUBLIC FIELDS #####
    public static FlipScript activeFlipper;

    #region Public Variables
    /// <summary>
    /// These are release thresholds as fractions of the canvas width: a forward flip completes past
    /// flipRange, and a reverse one completes inside the bound set by flipBackRange (see
    /// OnEndDrag).
    /// </summary>
    public float flipRange = .5f, flipBackRange = .2f;
    public float lerpSpeed = 3;
    /// <summary>
    /// lerpCloseSpeed takes over within closeFlipRange of the flip end point; snapBackRange and
    /// snapFlipRange are the distances at which the page snaps and Reset runs.
    /// </summary>
    public float lerpCloseSpeed = 10, snapBackRange = .1f, closeFlipRange = 5, snapFlipRange = .1f;
    public bool interactable = true;

    // the rotation for the backside sheets and the front side sheets
    public float startRotation = 0;

    /// <summary>
    /// Set true by FlipBackScript before it forwards a drag; it swaps what Flip and Revert mean in
    /// Update, and Reset clears it.
    /// </summary>
    public bool reverse = false;

    public float shadowAlphaMin;

    public float shadowScaleMax = 1.0f;
    public float shadowScaleMin = 0.3f;
    public float shadowScaleTreshHold = 0.5f;

    public float shadowAlphaMax = 0.6f;
    public float shadowAlphaMidpoint = 0.3f;
    public float shadowAlphaTreshHold = 0.08f;
    public float shadowAlphaTreshHoldMidpoint = 0.5f;
    #endregion

    #region Unity Editor Variables
    public Canvas canvas;
    public Book book;
    public GameObject pageUnder;
    public GameObject centerDot;
    public Image backsideShadow;
    public GameObject backside;
    #endregion

    #region Private Variables
    private Vector3 startPosition, centerDotStartRotation, touchPosition;
    
    private RectTransform rt, centerRt, bookRt;
    
    private float canvasHeight, canvasWidth;
    private float bookHeight, bookWidth;

    /// <summary>
    /// Holds the current easing rate for Update; it is set back to lerpSpeed on snaps and in Reset.
    /// </summary>
    private float speed = 3;
    #endregion

    private LerpTarget currentLerpTarget;


    // ##### UNITY MONOBEHAVIOUR FUNCTIONS #####
    // ### PUBLIC FUNCTIONS ###
    #region Start
    void Start()
    {
        rt = gameObject.GetComponent<RectTransform>();
        centerRt = centerDot.GetComponent<RectTransform>();
        bookRt = book.GetComponent<RectTransform>();
    }
    #endregion

    #region BeginDrag
    public void OnBeginDrag(PointerEventData eventData)
    {
        if (!interactable)
            return;

        if (activeFlipper != null)
        {
            return;
        }

        activeFlipper = this;

        pageUnder.SetActive(true);

        // A reverse drag shows the previous page first; if that turn is later reverted, Update
        // calls NextPage to undo it.
        if (reverse)
        {
            book.PreviousPage();
        }

        // start position and rotation = reset position and rotation
        backside.GetComponent<FollowMovement>().target = gameObject;
        backside.GetComponent<RectTransform>().pivot = new Vector2(0, rt.anchorMin.y);
        centerRt.anchorMax = rt.anchorMax;
        centerRt.anchorMin = rt.anchorMin;
        centerRt.transform.rotation = Quaternion.Euler(0, 0, startRotation);
        rt.transform.rotation = Quaternion.Euler(0, 0, startRotation);
        backside.gameObject.SetActive(true);
        backsideShadow.gameObject.SetActive(true);

        canvasHeight = canvas.GetComponent<RectTransform>().rect.height;
        canvasWidth = canvas.GetComponent<RectTransform>().rect.width;

        bookHeight = bookRt.rect.height;
        bookWidth = bookRt.rect.width;

        // followSpeed 1 makes the page jump straight to the pointer on the first frame instead of
        // easing in.
        UpdateDraggables(eventData.position, 1f);
    }
    #endregion

    #region OnDrag
    public void OnDrag(PointerEventData eventData)
    {
        if (!interactable)
            return;

        if (activeFlipper != this)
        {
            return;
        }

        currentLerpTarget = LerpTarget.Touch;
        // The position is only stored here; Update applies it through UpdateDraggables, so the
        // page moves once per frame however many drag events arrive.
        touchPosition = eventData.position;
    }
    #endregion

    #region EndDrag
    public void OnEndDrag(PointerEventData eventData)
    {
        if (!interactable)
            return;

        if (activeFlipper != this)
        {
            return;
        }

        if (reverse)
        {
            // The test compares squares and takes no square root. With canvas width 1000 and
            // flipBackRange .2, the reverse flip completes when |x| is below 1000 × √2 × .8 ≈
            // 1131.
            if (rt.anchoredPosition.x * rt.anchoredPosition.x < canvasWidth * canvasWidth * 2 * (1 - flipBackRange) * (1 - flipBackRange))
            {
                currentLerpTarget = LerpTarget.Flip;
                book.GetComponent<AudioSource>().Play();
            }
            else
            {
                currentLerpTarget = LerpTarget.Revert;

            }
        }
        else
        {
            // A forward flip completes when |x| exceeds canvasWidth × flipRange, e.g. 500 for
            // width 1000 and the default .5; otherwise the page reverts.
            if (rt.anchoredPosition.x * rt.anchoredPosition.x > canvasWidth * canvasWidth * flipRange * flipRange)
            {
                currentLerpTarget = LerpTarget.Flip;
                book.GetComponent<AudioSource>().Play();
            }
            else
            {
                currentLerpTarget = LerpTarget.Revert;
            }
        }
    }
    #endregion

    // ### PRIVATE FUNCTIONS ###
    #region UpdateDraggables
    void UpdateDraggables(Vector3 position, float followSpeed = .3f)
    {
        Vector3 touchPos = Camera.main.ScreenToViewportPoint(position);

        float normalizedY = canvasHeight * touchPos.y;
        float normalizedX = canvasWidth * touchPos.x;

        // x/y offset normaliseren
        normalizedY -= canvasHeight * rt.anchorMin.y;

        // This is the offset from the right edge: the pointer at the right edge gives 0, and at
        // the left edge it gives −canvasWidth.
        float rtPosX = normalizedX - canvasWidth;
        float rtPosY = normalizedY;

        // With anchorMin.y at 0 or 1 the page is dragged by a corner and clamped to a circle;
        // other anchors get the side clamp below.
        var checkCorner = (rt.anchorMin.y == 1 || rt.anchorMin.y == 0);
        var v = new Vector2();

        // diffX is 1 with the pointer at the left edge and 0 at the right edge; scalePercentage
        // peaks at 1 in the middle and falls to 0 at either edge.
        var diffX = (1 - normalizedX / canvasWidth );
        // Example: the pointer at three quarters of the width gives diffX .25 and scalePercentage
        // 1 − .0625/.25 = .75, so with the defaults the shadow scale is .3 + .7 × .75 = .825.
        var scalePercentage = (1-(0.5f - diffX) * (0.5f - diffX)/0.25f);

        var tmpV = backsideShadow.gameObject.transform.localScale;
        tmpV.y = shadowScaleMin + (shadowScaleMax- shadowScaleMin) *scalePercentage;

        var tmpC = backsideShadow.color;
        tmpC.a = shadowAlphaMin + (shadowAlphaMax - shadowAlphaMin) * scalePercentage;
        backsideShadow.color = tmpC;

        if (!checkCorner)
        {
            // Normalize X Position
            var side = 1 - normalizedX / canvasWidth;

            var ofset = .05f;

            side = side - ofset;
            // After the .05 shift, anything under .05 becomes 0. Past 90 percent of the width
            // toward the right edge, the page therefore cannot move vertically.
            side = side < ofset ? 0 : side;

            // Vertical travel is capped at side × 20 units either way; the pointer at mid-width
            // gives side .45 and a cap of 9.
            var vertRange = side * 20;

            if (normalizedY * normalizedY > (vertRange)*(vertRange))
            {
                v = new Vector2(normalizedX - canvasWidth, (vertRange) * Mathf.Sign(normalizedY));
            }
            else
            {
                v = (new Vector2(rtPosX, rtPosY));
            }
        }
        else if (checkCorner)
        {
            // A point farther than bookWidth from the canvas's left edge at anchor height is
            // pulled onto that circle, then shifted left by bookWidth.
            if (normalizedY * normalizedY + normalizedX * normalizedX > bookWidth * bookWidth)
            {
                var tmp = new Vector2(normalizedX, normalizedY);
                tmp.Normalize();
                tmp *= bookWidth;
                tmp.x = tmp.x - bookWidth;
                v = (tmp);
            }
            else
            {
                v = (new Vector2(rtPosX, normalizedY));
            }
        }

        backsideShadow.gameObject.transform.localScale = tmpV;
        // followSpeed is the fraction of the remaining gap covered per call: 1 snaps, and .3 while
        // dragging moves 30 percent per frame.
        rt.anchoredPosition = Vector2.Lerp(rt.anchoredPosition, v, followSpeed);
        UpdateCenterDot();
    }
    #endregion

    #region UpdateCenterDot
    private void UpdateCenterDot()
    {
        centerRt.anchoredPosition = rt.anchoredPosition / 2;

        Vector2 touchPos = new Vector2(rt.anchoredPosition.x, rt.anchoredPosition.y);
        float rot = Mathf.Atan2(touchPos.y, touchPos.x) - Mathf.PI / 2;

        // Remaps the angle to the corner into the page's own rotation.
        float percentage = 1 - rot / (Mathf.PI / 2);
        // Together with the two lines above, this works out to twice atan2(y, x). An offset of
        // (−100, 100) gives 135°, and then a page rotation of 270°.
        rot = Mathf.PI * 2 - (Mathf.PI * percentage);

        rt.rotation = Quaternion.Euler(0, 0, Mathf.Rad2Deg * rot);

        var v = rt.anchoredPosition;
        float rot2 = Mathf.Atan2(v.y, v.x);

        // The dot takes the angle of the page offset turned by 180°, so it points from the corner
        // back toward the origin.
        centerRt.transform.rotation = Quaternion.Euler(0, 0, Mathf.Rad2Deg * rot2 + 180);

        FollowMovement.ForceUpdateAllFollowers();
    }
    #endregion

    #region Update
    void Update()
    {
        // In reverse mode the targets swap: Revert eases to −2 × bookWidth and calls NextPage,
        // while Flip eases back to the origin.
        if (reverse)
        {
            if (currentLerpTarget == LerpTarget.Revert)
            {
                var tPos = new Vector3(-bookWidth * 2, 0, 0);

                // Scaled by the frame's deltaTime, so the easing speed follows the frame rate.
                var v = Vector3.Lerp(rt.anchoredPosition3D, tPos, Time.deltaTime * speed);

                rt.anchoredPosition3D = v;

                var diffX = v.x - tPos.x;
                var diffY = v.y - tPos.y;

                var diffSQ = diffX * diffX + diffY * diffY;

                UpdateShadowAlpha(diffSQ);
                UpdateShadowScale(diffSQ, true);

                // Snapping ends an ease that would otherwise only approach its target; Reset runs
                // before NextPage, and followers are forced to the reset pose.
                if (diffSQ < snapFlipRange * snapFlipRange)
                {
                    speed = lerpSpeed;
                    currentLerpTarget = LerpTarget.None;
                    Reset();
                    FollowMovement.ForceUpdateAllFollowers();
                    book.NextPage();
                }
                else
                {
                    if (diffX * diffX + diffY * diffY < closeFlipRange * closeFlipRange)
                        speed = lerpCloseSpeed;
                    UpdateCenterDot();
                }
            }
            else if (currentLerpTarget == LerpTarget.Flip)
            {
                // The speed is reset here on every frame, so lerpCloseSpeed never applies on this
                // path.
                speed = lerpSpeed;
                // Each frame covers deltaTime × speed of the remaining gap; at 60 fps and speed 3
                // that is 5 percent, so the page slows as it nears zero.
                var v = Vector3.Lerp(rt.anchoredPosition3D, Vector3.zero, Time.deltaTime * speed);
                rt.anchoredPosition3D = v;

                var diffX = v.x;
                var diffY = v.y;

                var diffSQ = (diffX * diffX) + (diffY * diffY);

                UpdateShadowAlpha(diffSQ);
                UpdateShadowScale(diffSQ, true);

                if (diffSQ < snapBackRange * snapBackRange)
                {
                    Reset();
                    currentLerpTarget = LerpTarget.None;
                }
                else
                {
                    UpdateCenterDot();
                }
            }
        }
        else
        {
            if (currentLerpTarget == LerpTarget.Revert)
            {
                speed = lerpSpeed;

                var v = Vector3.Lerp(rt.anchoredPosition3D, Vector3.zero, Time.deltaTime * speed);
                rt.anchoredPosition3D = v;

                var diffX = v.x;
                var diffY = v.y;

                var diffSQ = (diffX * diffX) + (diffY * diffY);

                UpdateShadowAlpha(diffSQ);
                UpdateShadowScale(diffSQ, false);

                if (diffSQ < snapBackRange * snapBackRange)
                {
                    Reset();
                    currentLerpTarget = LerpTarget.None;
                }
                else
                {
                    UpdateCenterDot();
                }
            }
            else if (currentLerpTarget == LerpTarget.Flip)
            {
                var tPos = new Vector3(-bookWidth * 2, 0, 0);

                var v = Vector3.Lerp(rt.anchoredPosition3D, tPos, Time.smoothDeltaTime * speed);
                rt.anchoredPosition3D = v;

                float diffX = v.x - tPos.x;
                float diffY = v.y - tPos.y;

                var diffSQ = diffX * diffX + diffY * diffY;

                UpdateShadowAlpha(diffSQ);
                UpdateShadowScale(diffSQ, true);

                if (diffSQ < snapFlipRange * snapFlipRange)
                {
                    speed = lerpSpeed;
                    currentLerpTarget = LerpTarget.None;
                    Reset();
                    FollowMovement.ForceUpdateAllFollowers();
                    book.NextPage();
                }
                else
                {
                    if (diffX * diffX + diffY * diffY < closeFlipRange * closeFlipRange)
                        speed = lerpCloseSpeed;
                    UpdateCenterDot();
                }
            }
        }

        if (currentLerpTarget == LerpTarget.Touch)
            UpdateDraggables(touchPosition, 0.3f);
    }
    #endregion
    #region UpdateShadow
    private void UpdateShadowAlpha(float diffSQ)
    {
        // Both thresholds are squared distances: with bookWidth 1000, th = 80² = 6400 and thm =
        // 500² = 250000.
        var th = (bookWidth * shadowAlphaTreshHold * bookWidth * shadowAlphaTreshHold);
        var thm = (bookWidth * shadowAlphaTreshHoldMidpoint * bookWidth * shadowAlphaTreshHoldMidpoint);

        if (diffSQ < th)
        {
            var c = backsideShadow.color;
            // Alpha ramps with squared distance, not with distance: diffSQ 3200 gives 0 + .3 × .5
            // = .15 when shadowAlphaMin is 0.
            c.a = shadowAlphaMin + (shadowAlphaMidpoint - shadowAlphaMin) * (diffSQ / th);
            backsideShadow.color = c;
        }
        else if (diffSQ < thm)
        {
            var c = backsideShadow.color;
            c.a = shadowAlphaMidpoint + (shadowAlphaMax - shadowAlphaMidpoint) * ((diffSQ - th) / (thm - th));
            backsideShadow.color = c;
        }
        else
        {
            var c = backsideShadow.color;
            c.a = shadowAlphaMax;
            backsideShadow.color = c;
        }
    }

    private void UpdateShadowScale(float diffSQ, bool reverse)
    {

        // With bookWidth 1000 the threshold is 500² = 250000; diffSQ 125000 gives .3 + .7 × .5 =
        // .65, and beyond the threshold the scale stays at the maximum.
        var th = (bookWidth * shadowScaleTreshHold * bookWidth * shadowScaleTreshHold);

        var v = backsideShadow.gameObject.transform.localScale;

        if (diffSQ < th)
        {
            v.y = shadowScaleMin + (shadowScaleMax - shadowScaleMin) * (diffSQ / th);
        }
        else
        {
            v.y = shadowScaleMax;
        }
        backsideShadow.gameObject.transform.localScale = v;
    }
    #endregion

    #region Reset
    void Reset()
    {
        // Reset ends a turn: it frees activeFlipper for the next drag, returns the sheet to the
        // origin and start rotation, hides the helper objects and clears reverse.
        pageUnder.SetActive(false);

        activeFlipper = null;
        rt.anchoredPosition = (new Vector2(0, 0));
        startPosition = transform.position;
        speed = lerpSpeed;
        reverse = false;
        var tmpC = backsideShadow.color;
        tmpC.a = shadowAlphaMin;
        backsideShadow.color = tmpC;

        backside.gameObject.SetActive(false);
        backsideShadow.gameObject.SetActive(false);
        centerRt.anchoredPosition = rt.anchoredPosition;
        centerRt.transform.rotation = Quaternion.Euler(0, 0, startRotation);
        rt.transform.rotation = Quaternion.Euler(0, 0, startRotation);
        backside.GetComponent<FollowMovement>().target = gameObject;
        backside.GetComponent<RectTransform>().pivot = new Vector2(0, rt.anchorMin.y);
    }
    #endregion
}
