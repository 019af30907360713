namespace MelviLia;
/// <summary>
/// Pairs a remote identity's fill and mask frames. They come from two tasks, so Push locks. A mask is
/// held until a fill frame takes its alpha from the mask's G byte; a missing mask, one of another size
/// or one more than 100 ms from the fill leaves the fill transparent.
/// </summary>
sealed class Alpha(bool receiveAlpha)
{
 readonly object gate=new();byte[]?mask;int maskWidth,maskHeight;long maskTimestamp;
 /// <summary>
 /// color is the frame with every alpha 255; mask carries each pixel's alpha in B, G and R, with alpha 255.
 /// </summary>
 public static void Split(byte[] bgra,out byte[] color,out byte[] mask)
 {
  color=(byte[])bgra.Clone();mask=new byte[bgra.Length];
  for(int i=0;i+3<bgra.Length;i+=4){color[i+3]=255;mask[i]=mask[i+1]=mask[i+2]=bgra[i+3];mask[i+3]=255;}
 }
 public Packet? Push(bool maskTrack,byte[] bgra,int w,int h,long timestampUs)
 {
  lock(gate)
  {
   if(maskTrack){mask=bgra;maskWidth=w;maskHeight=h;maskTimestamp=timestampUs;return null;}
   var packet=Wire.Video(bgra,w,h,timestampUs);bool paired=mask!=null&&maskWidth==w&&maskHeight==h&&Math.Abs(maskTimestamp-timestampUs)<=100_000;
   // Payload byte 16+i+3 is pixel i's alpha, and the mask's G byte for that pixel is at i+1.
   for(int i=0;16+i+3<packet.Data.Length;i+=4)packet.Data[16+i+3]=!receiveAlpha?(byte)255:paired?mask![i+1]:(byte)0;
   return packet;
  }
 }
}
