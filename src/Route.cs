/// <summary>
/// The account service routes that Pops.BuildRoutes fills in.
/// </summary>
public enum Route
{
	LOGIN,
	REGISTER,
	AUTH,
	GET_INVENTORY,
	GET_OFFERS,
	ORDER_GRATIS_OFFER,
	NEWS_FEED,
	EPUB_FILE,
	TELEMETRY,
	RESET_PASSWORD,
	GET_OWNED_PRODUCTS,
	STORAGE_WRITE
}
