using System;
using System.Xml;

namespace Eldelin.LastFm {
    /// <summary>
    /// Fills itself from an XmlTextReader positioned on the album's start element and leaves the
    /// reader just past its end element.
    /// </summary>
    public class Album {

        public string Name;
        public string Artist;
        public string Id;
        public string MbId;
        public string Url;
        public NullDate ReleaseDate;
        public string Image;
        public Size ImageSize;
        public int Listeners;
        public int PlayCount;

        public Album(XmlTextReader xr) {
            xr.Read(); // Move to first child
            // Each case must consume its whole element, or the loop would stop early or misread
            // the next sibling.
            while (xr.IsStartElement()) {
                switch (xr.Name) {
                    case "name":
                        Name = Utils.GetNodeText(xr);
                        break;

                    case "artist":
                        Artist = Utils.GetNodeText(xr);
                        break;

                    case "id":
                        Id = Utils.GetNodeText(xr);
                        break;

                    case "mbid":
                        MbId = Utils.GetNodeText(xr);
                        break;

                    case "url":
                        Url = Utils.GetNodeText(xr);
                        break;

                    case "releasedate":
                        ReleaseDate = Utils.GetNodeDate(xr);
                        break;

                    case "image":
                        // An image whose size attribute is missing or not one of the Size names
                        // is skipped.
                        Size imageSize;
                        if (!Enum.TryParse(xr["size"], out imageSize)) {
                            xr.Skip();
                            break;
                        }

                        // The first image is always taken; later ones replace it only when
                        // strictly larger, so with medium then small the medium stays. The text is
                        // read either way, which moves the reader past the element.
                        var image = Utils.GetNodeText(xr);
                        if (Image == null || imageSize > ImageSize) {
                            Image = image;
                            ImageSize = imageSize;
                        }
                        break;

                    case "listeners":
                        Listeners = Utils.GetNodeInt(xr);
                        break;

                    case "playcount":
                        PlayCount = Utils.GetNodeInt(xr);
                        break;

                    default:
                        xr.Skip();
                        break;
                }
            }
            xr.Read(); // Move past end element
        }

        /// <summary>
        /// Member order is the comparison order, so new sizes must be inserted by rank, not
        /// appended.
        /// </summary>
        public enum Size {
            small,
            medium,
            large,
            extralarge
        }
    }
}
