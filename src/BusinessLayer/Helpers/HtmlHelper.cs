using HtmlAgilityPack;

namespace CFDI.Draberex.Core.BusinessLayer.Helpers
{
    public static class HtmlHelper
    {
        /// <summary>
        /// Removes the element with the given id, when there is one, and returns the HTML.
        /// </summary>
        public static string RemoveNodeById(string html, string id)
        {
            var document = new HtmlDocument();
            document.LoadHtml(html);
            document.GetElementbyId(id)?.Remove();
            return document.DocumentNode.OuterHtml;
        }
    }
}
