/*
 * Forwards drags on the back page to the FlipScript as reverse flips, after remapping the
 * pointer's x position; isDragging limits forwarding to drags this script began.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class FlipBackScript : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
	public FlipScript flipper;
	private bool isDragging;
	public bool interactable = true;

	public void OnBeginDrag(PointerEventData eventData)
	{
		if (!interactable)
			return;
		
		if (FlipScript.activeFlipper != null)
		{
			return;
		}

		isDragging = true;

		if(!flipper.interactable)
			flipper.interactable = true;
		
		flipper.reverse = true;
		flipper.OnBeginDrag(AdjustPosition(eventData));
	}
	
	public void OnDrag(PointerEventData eventData)
	{
		if (!isDragging) return;

		if(!flipper.interactable)
			flipper.interactable = true;
		
		flipper.OnDrag(AdjustPosition(eventData));
	}

	public void OnEndDrag(PointerEventData eventData)
	{
		if (!isDragging) return;
		isDragging = false;
		
		flipper.OnEndDrag(AdjustPosition(eventData));
	}

	public PointerEventData AdjustPosition(PointerEventData eventData)
	{
		Vector3 pos = eventData.position;
		// x becomes 2x minus the screen width. On a 1920-wide screen, 1440 maps to 960 and 960
		// maps to 0. The result is written into the same event object.
		pos.x = pos.x * 2 - Screen.width;
		
		eventData.position = pos;
		
		return eventData;
	}
}
