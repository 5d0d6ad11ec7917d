/*
 * Animates three dice faces that cycle through sprites and settle one after another on a chosen
 * outcome, then hands control back. StartRoll stores the callback, maps the trait name to a sprite
 * index and starts Roll. The coroutine settles dice one, two and three at ticks spins1, spins2 and
 * spins3, then shows Success or Fail, waits two seconds, runs the callback and hides the panel.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class DiceRollScript : MonoBehaviour
{
    public float duration = .2f;
    public int spins1 = 10;
    public int spins2 = 20;
    public int spins3 = 30;

    public Image dice1;
    public Image dice2;
    public Image dice3;

    public List<Sprite> diceSprites;

    public TextMeshProUGUI text;

    public Image targetDice;

    private Callback callback;

    public void TestRoll()
    {
        gameObject.SetActive(true);
        StartRoll(Random.value > .5f, "lancelot", () =>
        {
            gameObject.SetActive(false);
        });
    }

    public void StartRoll(bool success, string target, Callback callback)
    {
        text.text = "Rolling...";
        this.callback = callback;
        var iconIndex = MapTraitNameToDiceIcon(target);
        StartCoroutine(Roll(success, iconIndex));
        
        Debug.Log("## TEST DICE ROLL ##");
        Debug.Log("iconIndex: " + iconIndex);
        Debug.Log("target: " + target);

        // diceSprites needs at least five sprites, because MapTraitNameToDiceIcon returns 4 for
        // unknown names.
        targetDice.sprite = diceSprites[iconIndex];
    }


    private static Dictionary<string, int> traitIconIndices;
    
    private IEnumerator Roll(bool success, int type)
    {
        var counter = 0;
        // One tick passes per duration seconds. With the defaults 10, 20, 30 and .2, dice three
        // settles after 30 waits, about 6 seconds, then holds for 2 more. spins1 < spins2 < spins3
        // lets the earlier dice settle first.
        while (true)
        {
            // dice 1
            if (counter == spins1)
            {
                if (success)
                {
                    dice1.sprite = diceSprites[type];
                }
                else
                {
                    // On a failed roll dice one still shows the target face when Random.value
                    // exceeds .05, about 95 percent of the time; dice two below uses .20, about 80
                    // percent.
                    var tmpType = Random.value > .05 ? type : Random.Range(0, diceSprites.Count);
                    dice1.sprite = diceSprites[tmpType];
                }
            }
            else if (counter <= spins1)
            {
                dice1.sprite = diceSprites[counter % diceSprites.Count];

            }

            // dice 2
            if (counter == spins2)
            {
                if (success)
                {
                    dice2.sprite = diceSprites[type];
                }
                else
                {
                    var tmpType = Random.value > .20 ? type : Random.Range(0, diceSprites.Count);
                    dice2.sprite = diceSprites[tmpType];
                }
            }
            else if (counter <= spins2)
            {
                dice2.sprite = diceSprites[(counter + 1) % diceSprites.Count];
            }

            // dice 3
            if (counter == spins3)
            {
                if (success)
                {
                    dice3.sprite = diceSprites[type];
                    text.text = "Success!";
                }
                else
                {
                    var failType = GetRandomNonSuccessType(type);
                    dice3.sprite = diceSprites[failType];
                    text.text = "Fail!";
                }

                yield return new WaitForSeconds(2);
                callback();
                gameObject.SetActive(false);
                break;
            }
            else
            {
                dice3.sprite = diceSprites[(counter + 2) % diceSprites.Count];
            }

            yield return new WaitForSeconds(duration);
            counter++;
        }
    }

    private int GetRandomNonSuccessType(int successType)
    {
        // Indices 0 and 1 are each taken with a 40 percent chance, and the first index from 2 up
        // that is not the success index is returned outright. Example: success 2 tries 0, then 1,
        // then returns 3.
        for (var i = 0; i < diceSprites.Count; i++)
        {
            if (i == successType) continue;
            if (i < 2)
            {
                if (Random.value < .4) return i;
            }
            else
            {
                return i;
            }
        }
        return 0;
    }

    private int MapTraitNameToDiceIcon(string traitName)
    {
        switch (traitName)
        {
            case "gawain": return 0;
            case "gareth": return 1;
            case "lancelot": return 2;
            case "battle": return 3;
            default: return 4;
        }
    }
}
