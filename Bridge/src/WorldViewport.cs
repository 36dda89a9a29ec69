using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

namespace Bridge
{
    /// <summary>
    /// This is a value type, so calling ClampViewport on a copy leaves the original unchanged.
    /// </summary>
    public struct WorldViewport
    {
       
        public const float MinWidth = 10f;
        public const float MaxWidth = 100f;
        //Left and Bottom = Represent World CoOrdinates
        public float Bottom, Left, Width, Height;
        public Viewport ScreenViewport; //Width and Height = Screen CoOrdinates

        /// <summary>
        /// Converts the Screen CoOrdinates to World CoOrdinates
        /// </summary>
        /// <param name="viewPos">Takes the input in Screen CoOrdinates 
        /// whose origin is at top left</param>
        /// <returns>The Vector2 containing the World CoOrdinates which are (+-) like 
        /// -62.344, 45.53</returns>
        public Vector2 ConvertViewToWorld(Vector2 viewPos)
        {
            //Turn ViewSpace into a range for both axis from 0-1 , YAxis is flipped

            var viewVect = new Vector2(viewPos.X, ScreenViewport.Height - viewPos.Y);

            // A zero-sized ScreenViewport gives infinite or NaN results here.
            Vector2 scaleVector = viewVect / new Vector2(ScreenViewport.Width, ScreenViewport.Height);
            //Scaled by Width and Height of ScreenViewport => World Coordinates and Added by the Left and Bottom to get the Actual value in 
            return scaleVector*new Vector2(Width,Height) + new Vector2(Left,Bottom);
        }

         /// <summary>
         /// Converts the World CoOrdinates to Screen CoOrdinates by same formula
         /// </summary>
         /// <param name="worldPos">Takes the input in  World CoOrdinates which are (+-) like 
        /// -62.344, 45.53</param>
         /// <returns>The Vector2 containing the Screen CoOrdinates whose 
         /// origin is at top left</returns>
        public Vector2 ConvertWorldToView(Vector2 worldPos)
        {
            // Subtracts the world origin, scales to pixels, then flips Y so the point (Left,
            // Bottom) maps to (0, ScreenViewport.Height).
            return (worldPos - new Vector2(Left, Bottom)) 
                / new Vector2(Width, Height) 
                * new Vector2(ScreenViewport.Width, ScreenViewport.Height)
                * new Vector2(1, -1) + new Vector2(0, ScreenViewport.Height);
        }

        /// <summary>
        /// Converts the Size of single dimension from Screen CoOrd to World CoOrd 
        /// by Scaling it with a factor
        /// </summary>
        /// <param name="size">Size in  Screen CoOrdinates </param>
        /// <returns>The size in  World CoOrdinates which are (+-) like 
        /// -62.344, 45.53</returns>
        public float ConvertSize_ViewToWorld(float size)
        {
            // Sizes are lengths, so no Left offset applies; 200 pixels on an 800-pixel screen with
            // Width 40 gives 10 world units.
            return (size / ScreenViewport.Width) * Width;
        }

        /// <summary>
        /// Converts the Size of both dimensions from Screen CoOrd to World CoOrd by
        /// Scaling both dimensions
        /// </summary>
        /// <param name="size">Size in Screen CoOrdinates</param>
        /// <returns>The size in World CoOrdinates which are (+-) like 
        /// -62.344, 45.53</returns>
        public Vector2 ConvertSize_ViewToWorld(Vector2 size)
        {
            // Both axes use the horizontal scale, which holds only while Width/Height equals the
            // screen's width/height, as ClampViewport keeps them.
            return (size) * (Width / ScreenViewport.Width);
        }

        /// <summary>
        /// Converts the Size of single dimension from World CoOrd to Screen CoOrd
        /// </summary>
        /// <param name="size">Size in World CoOrdinates which are (+-) like 
        /// -62.344, 45.53</param>
        /// <returns>Size in Screen CoOrdinates</returns>
        public float ConvertSize_WorldToView(float size)
        {
            return (size / Width) * ScreenViewport.Width;
        }


        // Clamps the  bottom,Left and Width to the specified ones
        public void ClampViewport(float aspectRatio)
        {

            Left = Math.Max(-MaxWidth, Math.Min(MaxWidth, Left));
            // The vertical pan limit is scaled by aspectRatio so it matches the horizontal one;
            // aspectRatio 2 allows Bottom within -50..50.
            Bottom = Math.Max(-MaxWidth/aspectRatio, Math.Min(MaxWidth/aspectRatio, Bottom));
            Width = Math.Max(MinWidth, Math.Min(MaxWidth, Width));
            // Height is always derived from Width so the world area keeps the screen's shape;
            // Width 40 with aspectRatio 1.6 gives Height 25. aspectRatio must be non-zero.
            Height = Width/aspectRatio;
        }
    }
}
