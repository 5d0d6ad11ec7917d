/*
 * Rebuilds a panel of choice buttons from passage links and passes the clicked link to the book.
 * AddChoices destroys everything it made on the previous call, then adds a divider and a button
 * for each link, each button wired through MakeChoice.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ChoiceScript : MonoBehaviour
{
    public GameObject choiceContainer;
    public TextMeshProUGUI prefix;
    public Book book;

    public GameObject choicePrefab;
    public GameObject dividerPrefab;

    private List<GameObject> children = new List<GameObject>();

    public List<GameObject> choiceList;

    public void AddChoices(string prefix, List<PassageLink> links)
    {
        this.prefix.text = prefix;
        
        // Destroy only takes effect at the end of the frame, so listeners are dropped first.
        foreach (var child in children)
        {
            if (child.GetComponent<Button>() != null)
            {
                child.GetComponent<Button>().onClick.RemoveAllListeners();
            }

            Destroy(child);
        }
        children.Clear();
        choiceList.Clear();
        
        foreach (var link in links)
        {
            // Each link gets a divider placed before its button, so n links leave 2n objects in
            // children; an empty list leaves only the new prefix text.
            var divider = Instantiate(dividerPrefab);
            divider.transform.SetParent(choiceContainer.transform, false);
            children.Add(divider);
                        
            var entry = Instantiate(choicePrefab);
            entry.GetComponentInChildren<TextMeshProUGUI>().text = link.Text;
            entry.transform.SetParent(choiceContainer.transform, false);
            
            entry.GetComponent<Button>().onClick.AddListener(MakeChoice(link));
            
            choiceList.Add(entry);
            children.Add(entry);
        }
    }
    

    public UnityEngine.Events.UnityAction MakeChoice(PassageLink link)
    {
        return (() =>
        {
            book.OnMakeChoice(link);
        });

    }

    public void ToggleChoicePanel()
    {
        gameObject.SetActive(!isActiveAndEnabled);
    }
    
}
