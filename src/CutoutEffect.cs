using System.Collections;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public class CutoutEffect : MonoBehaviour
{
    public Image image;
    public Shader shader;
    public Shader shaderWithMask;
    public float endCutoff = 1;
    public float startCutoff;
    public float edgeSoftness = 0.05f;
    public bool hideOnReveal = false;

    public int renderQueue = 3000;
    public float speed = 0.03f;

    private Material maskMaterial;
    private Material material;

    private bool inited = false;

    void Start()
    {
        // in order to init on start (avoid the need to init manually)
        if (!inited)
        {
            // Skipped when Init already ran, so an Init(true) called before Start is not undone.
            Init();
        }
    }

    void OnDestroy()
    {
        Destroy(maskMaterial);
        Destroy(material);
    }

    // if isRevealed is set to true, the effect starts fully revealed
    public void Init(bool isRevealed = false)
    {
        image = GetComponent<Image>();
        // create mask and replacement materials
        maskMaterial = new Material(shaderWithMask) {
            name = "Cutout Effect (Masking)",
            renderQueue = renderQueue
        };
        // Each effect gets its own material instances: maskMaterial shows the resting state,
        // material is only on the image while Reveal animates.
        material = new Material(shader)
        {
            name = "Cutout Effect",
            renderQueue = renderQueue
        };
        // choose based on reveal status
        if (isRevealed)
        {
            if (hideOnReveal)
            {
                image.enabled = false;
            }
            maskMaterial.SetFloat("_Cutoff", endCutoff);
            material.SetFloat("_Cutoff", endCutoff);
            maskMaterial.SetFloat("_EdgeRadius", edgeSoftness);
            material.SetFloat("_EdgeRadius", edgeSoftness);
        }
        else
        {
            Reset();
        }
        // set material
        image.material = maskMaterial;
        // flag as inited
        inited = true;
    }

    // start revealing, this will animate the edge towards transparency and start using the replacement shader
    public void StartReveal()
    {
        // don't do anything if we're fully transparent already
        if (IsRevealed)
        {
            return;
        }
        // set material
        if (image != null)
        {
            image.material = material;
        }
        // start coroutine
        StartCoroutine(Reveal());
    }

    private IEnumerator Reveal()
    {
        for (; ; )
        {
            // transition cutoff
            float cutoffValue = material.GetFloat("_Cutoff");
            // quick out
            float diff = (cutoffValue - endCutoff);
            // Stops once within 0.1 of endCutoff, then snaps to the exact value so the exact
            // comparison in IsRevealed holds.
            if (diff * diff <= 0.01)
            {
                // ensure value is exact
                maskMaterial.SetFloat("_Cutoff", endCutoff);
                material.SetFloat("_Cutoff", endCutoff);
                if (image != null)
                {
                    image.material = maskMaterial;
                }
                if (hideOnReveal)
                {
                    image.enabled = false;
                }
                yield break;
            }
            // Fixed step per tick: with defaults (0 to 1, speed 0.03) each tick adds 0.03, so
            // about 30 ticks, each waiting at least one frame.
            cutoffValue += (endCutoff - startCutoff) * speed;
            material.SetFloat("_Cutoff", cutoffValue);
            // yield amount
            yield return new WaitForSeconds(0.01f);
        }
    }

    // returns whether the image is fully transparent or not
    public bool IsRevealed
    {
        get
        {
            // maskMaterial only receives endCutoff when Reveal finishes or Init runs revealed, so
            // this stays false while animating.
            return maskMaterial.GetFloat("_Cutoff") == endCutoff;
        }
    }

    // reset the effect
    public void Reset()
    {
        // make sure image is enabled
        image.enabled = true;
        // Relies on image and both materials from Init, which calls this for the unrevealed start.
        maskMaterial.SetFloat("_Cutoff", startCutoff);
        maskMaterial.SetFloat("_EdgeRadius", edgeSoftness);
        material.SetFloat("_Cutoff", startCutoff);
        material.SetFloat("_EdgeRadius", edgeSoftness);
    }
}
