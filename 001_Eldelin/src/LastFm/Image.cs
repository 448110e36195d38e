/*
 * Builds an image record from an XmlTextReader positioned on an image element, reading its
 * children in one forward pass. The sizes child yields a single URL, the one for the largest Size
 * listed, and the votes child yields thumbs-up and thumbs-down counts; any other child is skipped.
 * Each nested loop steps into its container and past its end element.
 */
using System;
using System.Xml;

namespace Eldelin.LastFm {
    public class Image {
        public string Url;
        public Size ImageSize;
        public int UpVotes;
        public int DownVotes;

        /// <summary>
        /// The reader is left just past this element's end tag, so a caller can go on to the next
        /// sibling.
        /// </summary>
        public Image(XmlTextReader xr) {
            xr.Read(); // Move to first child
            while (xr.IsStartElement()) {
                switch (xr.Name) {
                    case "sizes":
                        xr.Read();
                        while (xr.IsStartElement()) {
                            try {
                                // Enum.Parse throws if the name attribute is missing or is not a
                                // Size name, and the catch below handles that.
                                var size = (Size)Enum.Parse(typeof(Size), xr["name"]);

                                // Reading the text moves the reader past the size element.
                                var url = Utils.GetNodeText(xr);
                                // The first size is always kept, and a later one replaces it only
                                // when larger, so original then large keeps original.
                                if (Url == null || size > ImageSize) {
                                    Url = url;
                                    ImageSize = size;
                                }
                            } catch (System.Exception e) {
                                Debug.WriteWarning("while parsing lastfm image: " + e);
                                // The unread element is skipped, so the reader always advances
                                // one element per pass.
                                xr.Skip();
                            }
                        }
                        xr.Read(); // Move past end element
                        break;

                    case "votes":
                        xr.Read();
                        while (xr.IsStartElement()) {
                            switch (xr.Name) {
                                case "thumbsup":
                                    UpVotes = Utils.GetNodeInt(xr);
                                    break;

                                case "thumbsdown":
                                    DownVotes = Utils.GetNodeInt(xr);
                                    break;

                                default:
                                    xr.Skip();
                                    break;
                            }
                        }
                        xr.Read(); // Move past end element
                        break;

                    default:
                        xr.Skip();
                        break;
                }
            }
            xr.Read(); // Move past end element
        }

        public override string ToString() {
            return Url + " upvotes: " + UpVotes +
                   " downvotes: " + DownVotes;
        }

        /// <summary>
        /// Declaration order sets the ranking used when comparing sizes: later members count as
        /// larger.
        /// </summary>
        public enum Size {
            small,
            medium,
            large,
            largesquare,
            extralarge,
            original
        }
    }
}
