/*
 * Places the overlay's top-left corner for a 300 by 50 box: 10 pixels from the anchored edges, or
 * centered horizontally; positive offsets point inward on right and bottom anchors.
 */
namespace CommandOverlay;
public static class OverlayLayout
{
 public static (int x,int y) Origin(int viewportWidth,int viewportHeight,OverlayPosition position,int offsetX=0,int offsetY=0)
 {
   int x=position switch{OverlayPosition.TopLeft or OverlayPosition.BottomLeft=>10,OverlayPosition.TopCenter or OverlayPosition.BottomCenter=>(viewportWidth-300)/2,_=>viewportWidth-310};
   int y=position is OverlayPosition.BottomLeft or OverlayPosition.BottomCenter or OverlayPosition.BottomRight?viewportHeight-60:10;
   x += position is OverlayPosition.TopRight or OverlayPosition.BottomRight ? -offsetX : offsetX;
   y += position is OverlayPosition.BottomLeft or OverlayPosition.BottomCenter or OverlayPosition.BottomRight ? -offsetY : offsetY;
   // Example: width 1000, TopRight, offsetX 20 gives 690-20=670; clamping then keeps the box
   // inside the viewport.
   return(Math.Clamp(x,0,Math.Max(0,viewportWidth-300)),Math.Clamp(y,0,Math.Max(0,viewportHeight-50)));
 }
}
