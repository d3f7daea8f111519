/*
 * Draws one frame from a horizontal strip image that holds equally wide frames. Setting
 * ResourceName loads the strip via TLAppearance.GetImage and may derive ImageCount from it.
 * ImageSize and ImageRectangle locate a frame's slice, which Draw copies to the Graphics.
 */
using System.Drawing;
using System.ComponentModel;

namespace Ixdalin.VideoSDK.Timeline
{
    public class ImageSet
    {
        private Image imageSet;
        private string resourceName;
        [DefaultValue(0)]
        public int ImageCount;

        public ImageSet()
        {
        }

        public string ResourceName
        {
            get { return resourceName; }
            set 
            { 
                resourceName = value;
                imageSet = TLAppearance.GetImage( resourceName );
                // The count is derived only when none was set and the strip is wider than tall,
                // e.g. 160x16 gives 10 frames.
                if( ImageCount == 0 && imageSet != null && imageSet.Width > imageSet.Height )
                {
                    ImageCount = imageSet.Width / imageSet.Height;
                }
            }
        }

        public Image RawImageSet
        {
            get { return imageSet; }
            set { imageSet = value; }
        }

        public bool IsEmpty
        {
            get { return imageSet == null; }
        }

        public Size ImageSize
        {
            get
            {
                if( imageSet != null )
                {
                    // A zero count is read as one frame, so the whole image is a single frame;
                    // 160x16 with 10 frames gives 16x16.
                    int count  = ImageCount == 0 ? 1 : ImageCount;
                    Size result = imageSet.Size;
                    result.Width /= count;
                    return result;
                }
                return new Size( 0, 0 );
            }
        }

        public Rectangle ImageRectangle( int index )
        {
            int width = ImageSize.Width;
            // Frame index i starts at x = width*i, e.g. index 3 of 16-pixel frames starts at x=48;
            // the index is not range-checked.
            Rectangle imageRectangle = new Rectangle( new Point( width*index, 0 ), ImageSize );
            return imageRectangle;
        }

        public void Draw( Graphics g, int index )
        {
            Draw( g, new Point(), index );
        }

        public void Draw( Graphics g, Point location, int index )
        {
            Rectangle imageRectangle = ImageRectangle( index );
            Rectangle targetRectangle = new Rectangle( location, imageRectangle.Size );

            // The slice is drawn at its own pixel size.
            g.DrawImage( imageSet, targetRectangle, imageRectangle, GraphicsUnit.Pixel );
        }
    }
}
