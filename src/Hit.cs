/*
 * Holds one entry's image or glyph, tint, two captions, action and score.
 */
using System;
using System.Windows.Media;

namespace MultiDock
{
    class Hit
    {
        public ImageSource Img; public int Glyph; public Color Tint;
        public string Title, Sub;
        public Action Run;
        public double Score;
    }
}
