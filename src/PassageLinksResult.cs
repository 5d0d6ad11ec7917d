/*
 * Bundles a list of PassageLink values with a text string so both can be returned as one struct.
 */
using System.Collections.Generic;


public struct PassageLinksResult {
    public List<PassageLink> links;
    public string text;

    public PassageLinksResult(List<PassageLink> links, string text) {
        this.links = links;
        this.text = text;
    }
}
