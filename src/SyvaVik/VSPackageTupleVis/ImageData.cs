using System.Runtime;

namespace SyvaVik.VSPackageTupleVis
{
  /// <summary>
  /// Per-image state for the inspector. Only the plane array matching mImgKind is expected to be
  /// filled; the getters do not check the kind.
  /// </summary>
  public class ImageData
  {
    public int mImgWidth = 0;
    public int mImgHeight = 0;
    public enImageKind mImgKind = enImageKind.eIKUndef;
    /// <summary>
    /// -1 until SetImageAttrib is called; the getters return false while it holds.
    /// </summary>
    public int mNumChannels = -1;

    public byte[][] mByteImgData = null;
    public uint[][] mUIntImgData = null;
    public System.UInt64[][] mUInt64ImgData = null;
    public float[][] mFloatImgData = null;

    public void Clear()
    {
      mByteImgData = null;
      mUIntImgData = null;
      mUInt64ImgData = null;
      mFloatImgData = null;

      // A forced full collection after dropping the references, so large pixel planes of a
      // previous image are reclaimed before the next one is loaded.
      System.GC.Collect(System.GC.MaxGeneration, System.GCCollectionMode.Forced);
    }

    public void SetImageAttrib(enImageKind image_kind, int num_channels, int image_height, int image_width, bool clear = true)
    {
      // With clear set to false the existing planes are kept, so the new size and kind must match
      // them or the pixel getters index with the wrong width.
      if (clear)
        Clear();

      this.mImgKind = image_kind;
      this.mImgWidth = image_width;
      this.mImgHeight = image_height;
      this.mNumChannels = num_channels;
    }

    /// <summary>
    /// Get the 8 bit values at a specific position
    /// </summary>
    /// <param name="row">Row position</param>
    /// <param name="col">Col position</param>
    /// <param name="red">Red channel value (Red and Ch 1)</param>
    /// <param name="green">Green channel value (Green and Ch 2)</param>
    /// <param name="blue">Blue channel values (Blue and Ch 3)</param>
    /// <returns>True when there was no access violation</returns>
    public bool GetImageByteValue(int row, int col, out byte red, out byte green, out byte blue)
    {
      red = 0;
      green = 0;
      blue = 0;
      // -1 is the initial channel count, meaning SetImageAttrib has not been called; no plane is
      // read then.
      if (mNumChannels == -1)
        return false;
      try
      {
        // Planes are row-major with one array per channel: in a 640-wide image, row 2, col 5 gives
        // index 2 * 640 + 5 = 1285. A column outside 0..width-1 is not checked and can land on a
        // pixel of the next or previous row instead of failing.
        int index = row * mImgWidth + col;
        // Only exactly three channels are read as colour; one, two, four or more channels all fall
        // back to the first plane repeated as grey.
        if (mNumChannels == 3)
        {
          red = mByteImgData[0][index];
          green = mByteImgData[1][index];
          blue = mByteImgData[2][index];
        }
        else
        {
          red = mByteImgData[0][index];
          green = red;
          blue = red;
        }
      }
      catch (System.Exception)
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Get a uint value at a specific position
    /// </summary>
    /// <param name="row">Row position</param>
    /// <param name="col">Col position</param>
    /// <param name="red">Red channel value (Red and Ch 1)</param>
    /// <param name="green">Green channel value (Green and Ch 2)</param>
    /// <param name="blue">Blue channel values (Blue and Ch 3)</param>
    /// <returns>True when there was no access violation</returns>
    public bool GetImageUIntValue(int row, int col, out uint red, out uint green, out uint blue)
    {
      red = 0;
      green = 0;
      blue = 0;
      if (mNumChannels == -1)
        return false;
      try
      {
        int index = row * mImgWidth + col;
        if (mNumChannels == 3)
        {
          red = mUIntImgData[0][index];
          green = mUIntImgData[1][index];
          blue = mUIntImgData[2][index];
        }
        else
        {
          red = mUIntImgData[0][index];
          green = red;
          blue = red;
        }
      }
      catch (System.Exception)
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Get a uint64 value at a specific position
    /// </summary>
    /// <param name="row">Row position</param>
    /// <param name="col">Col position</param>
    /// <param name="red">Red channel value (Red and Ch 1)</param>
    /// <param name="green">Green channel value (Green and Ch 2)</param>
    /// <param name="blue">Blue channel values (Blue and Ch 3)</param>
    /// <returns>True when there was no access violation</returns>
    public bool GetImageUInt64Value(int row, int col, out System.UInt64 red, out System.UInt64 green, out System.UInt64 blue)
    {
      red = 0;
      green = 0;
      blue = 0;
      if (mNumChannels == -1)
        return false;
      try
      {
        int index = row * mImgWidth + col;
        if (mNumChannels == 3)
        {
          red = mUInt64ImgData[0][index];
          green = mUInt64ImgData[1][index];
          blue = mUInt64ImgData[2][index];
        }
        else
        {
          red = mUInt64ImgData[0][index];
          green = red;
          blue = red;
        }
      }
      catch (System.Exception)
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Get a float value on a specific position
    /// </summary>
    /// <param name="row">Row position</param>
    /// <param name="col">Col position</param>
    /// <param name="red">Red channel value (Red and Ch 1)</param>
    /// <param name="green">Green channel value (Green and Ch 2)</param>
    /// <param name="blue">Blue channel values (Blue and Ch 3)</param>
    /// <returns>True when there was no access violation</returns>
    public bool GetImageFloatValue(int row, int col, out float red, out float green, out float blue)
    {
      red = 0;
      green = 0;
      blue = 0;
      if (mNumChannels == -1)
        return false;
      try
      {
        int index = row * mImgWidth + col;
        if (mNumChannels == 3)
        {
          red = mFloatImgData[0][index];
          green = mFloatImgData[1][index];
          blue = mFloatImgData[2][index];
        }
        else
        {
          red = mFloatImgData[0][index];
          green = red;
          blue = red;
        }
      }
      catch (System.Exception)
      {
        return false;
      }
      return true;
    }
  }
}
