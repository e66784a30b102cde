/*
 * Returns a new color on each call. The first ten calls give a fixed palette in order. Later calls
 * give random opaque colors from a fixed-seed generator, so each instance produces the same
 * sequence.
 */
using System;
using System.Windows.Media;

namespace DataVisualizerLib.Views.Graph.UI
{
    public class ColorHandler
    {
        public Color GetColor()
        {
            Color color;
            if (_elementCount < 10) {
                color = _colors[_elementCount];
            } else {
                var colorArr = new byte[3];
                _rand.NextBytes(colorArr);
                color = Color.FromArgb(255, colorArr[0], colorArr[1], colorArr[2]);
            }
            _elementCount += 1;
            return color;
        }

        /// <summary>
        /// The number of colors handed out so far. It selects the palette entry while below ten.
        /// </summary>
        private int _elementCount;

        private readonly Color[] _colors =
        {
                           Color.FromRgb(255,0,0),
                           Color.FromRgb(0,200,0),
                           Color.FromRgb(0,0,255),
                           Color.FromRgb(255, 255,0),
                           Color.FromRgb(200, 0,255),
                           Color.FromRgb(0,255,255),
                           Color.FromRgb(255, 128,0),
                           Color.FromRgb(255, 50,128),
                           Color.FromRgb(100,150, 255),
                           Color.FromRgb(100,255,150)
                       };

        /// <summary>
        /// The fixed seed repeats the colors after the tenth for every new instance.
        /// </summary>
        private readonly Random _rand = new Random(1003);
    }

}
