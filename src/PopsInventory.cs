using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The account's owned products, as the inventory route last reported them.
/// </summary>
public class PopsInventory : MonoBehaviour
{
	public static PopsInventory instance;

	private List<string> ownedProducts = new List<string>();

	void Awake()
	{
		if (instance == null)
		{
			DontDestroyOnLoad(this);
			instance = this;
		}
		else if (instance != this)
		{
			Destroy(this);
		}
	}

	/// <summary>
	/// Calls back on failure too, so offline play goes on with nothing owned.
	/// </summary>
	public void LoadInventory(Callback callback)
	{
		Pops.instance.LoadInventory(
			new JSONCallback((JSONObject response) => {
				ownedProducts.Clear();
				JSONObject products = response.GetField("products");
				if (products != null)
				{
					foreach (JSONObject product in products.list)
						ownedProducts.Add(product.str);
				}
				callback();
			}),
			new JSONCallback((JSONObject response) => { callback(); })
		);
	}

	public bool OwnsProduct(string productId)
	{
		return ownedProducts.Contains(productId);
	}
}
