/*
 * Lets objects trail a target's position and rotation. Every live instance is kept in a static
 * list, so ForceUpdateAllFollowers can snap them all at once; FlipScript calls it while a page
 * turns.
 */
using System.Collections.Generic;
using UnityEngine;

/* Follows gameObject around.
 * 
 */
public class FollowMovement : MonoBehaviour
{
	public GameObject target;
	public float rotationOffset;
	private int counter = 0;
    public bool followY = true, followX = true, followRotation = true;
    public float followSpeed = 1;

	/// <summary>
	/// Static list: each follower joins in Start and leaves in OnDestroy.
	/// </summary>
	private static List<FollowMovement> followers = new List<FollowMovement>();

	private void Start()
	{
		followers.Add(this);
	}

	private void OnDestroy()
	{
		followers.Remove(this);
	}

	public static void ForceUpdateAllFollowers()
	{
		// followSpeed is set to 1 for one call and then restored, so each follower lands exactly
		// on its target and keeps its own speed.
		foreach(var follower in followers)
		{
			var tmp = follower.followSpeed;
			follower.followSpeed = 1;
			follower.FollowTarget();
			follower.followSpeed = tmp;
		}
	}

	public void FollowTarget()
	{
		if (target == null) return;

		if (followX && followY)
		{
			var v = this.transform.position;
			// Each call moves followSpeed of the gap: x 0, target 10 and speed .3 give 3. With
			// neither axis flag set, the position is left alone.
			v.x = v.x + (target.transform.position.x - v.x) * followSpeed;
			v.y = v.y + (target.transform.position.y - v.y) * followSpeed;
			this.transform.position = v;
		}
		else if (followX )
		{
			var v = this.transform.position;
			v.x = v.x + (target.transform.position.x - v.x) * followSpeed;
			this.transform.position = v;
		}
		else if (followY )
		{
			var v = this.transform.position;
			v.y = v.y + (target.transform.position.y - v.y) * followSpeed;
			this.transform.position = v;
		}

		if (followRotation )
		{
			this.transform.rotation = target.transform.rotation;
			this.transform.Rotate(new Vector3(0, 0, rotationOffset));
		}
	}
}
