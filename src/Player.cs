/*
 * Holds no state; its only constructor takes no arguments and does nothing.
 */
using UnityEngine;

public class Player
{
	public Player ()
	{
	}
}
