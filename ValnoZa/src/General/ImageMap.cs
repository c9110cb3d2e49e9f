using System.Collections.Generic;

namespace ValnoZa.General
{
    /// <summary>
    /// An ImageMap is a list of images associated with regions of the screen
    /// and that can be looked up by coordinates. Each region is asssumed to
    /// be a rectangle defined by the coordinates of the left, top, right and
    /// bottom corners. For speed, regions may not overlap, and the lookup
    /// algorithm returns the first region that the coordinates fall within.
    /// </summary>
    public class ImageMap
    {
        private List<Image> m_images;

        public ImageMap()
        {
            m_images = new List<Image>();
        }

        /// <summary>
        /// Add an image to the image list. The order that they are added determines
        /// the order that the list is iterated through.
        /// </summary>
        public void AddImage(int id, int lx, int ty, int rx, int by)
        {
            Image image = new Image(id, lx, ty, rx, by);
            m_images.Add(image);
        }

        public int GetImageId(int x, int y)
        {
            // -1 is returned when no region contains the point, including when no images have been
            // added.
            int imageId = -1;

            foreach (Image image in m_images)
            {
                // All four bounds are inclusive, so a region from 0 to 10 is 11 pixels wide.
                // Regions sharing an edge both match there, and the one added first wins.
                if ((x >= image.LeftX)
                    && (x <= image.RightX)
                    && (y >= image.TopY)
                    && (y <= image.BottomY))
                {
                    imageId = image.Id;
                    break;
                }
            }

            return imageId;
        }

        private class Image
        {
            /// <summary>
            /// A rectangle with lx greater than rx, or ty greater than by, never matches any point.
            /// </summary>
            public Image(int id, int lx, int ty, int rx, int by)
            {
                Id = id;
                LeftX = lx;
                TopY = ty;
                RightX = rx;
                BottomY = by;
            }

            public int Id { get; }

            public int LeftX { get; }

            public int TopY { get; }

            public int RightX { get; }

            public int BottomY { get; }
        }
    }
}
