/*
 * Turns a square RGBA bitmap into opaque color runs. Each pixel is alpha-blended over the
 * background with rounding. Equal neighbors in a row merge into one run, and fully transparent
 * stretches are dropped.
 */
using System.Drawing;
namespace CommandOverlay;
public sealed class ScreenIcon { public int Size { get; } public IReadOnlyList<Run> Runs { get; }
 public readonly record struct Run(int X, int Y, int Width, int Argb);
 private ScreenIcon(int size, List<Run> runs) { Size = size; Runs = runs; }
 public static ScreenIcon FromRgba(byte[] pixels, int size, Color background)
 { if (size <= 0 || size > 256 || pixels.Length != checked(size * size * 4)) throw new ArgumentException("Invalid icon pixels.");
   // Example: value 200 over background 0 at alpha 128 gives (25600+127)/255 = 100.
   static int Blend(int value,int back,int alpha)=>(value*alpha+back*(255-alpha)+127)/255;
   int Pixel(int x,int y){int i=(y*size+x)*4;int a=pixels[i+3];return a==0?0:Color.FromArgb(Blend(pixels[i],background.R,a),Blend(pixels[i+1],background.G,a),Blend(pixels[i+2],background.B,a)).ToArgb();}
   List<Run> runs=new(); for(int y=0;y<size;y++)for(int x=0;x<size;){int color=Pixel(x,y),start=x++;while(x<size&&Pixel(x,y)==color)x++;if(color!=0)runs.Add(new(start,y,x-start,color));}
   return new(size,runs);} }
