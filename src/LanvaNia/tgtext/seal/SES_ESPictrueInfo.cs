/*
 * Holds a seal's picture: base64 image data plus the width and height read from a PictrueInfo XML
 * element, and turns that image into TGTextSharp images for placement. LoadByXML fills the fields,
 * takes a gray flag from the sibling PropertyInfo element, builds an optional watermark and then
 * fits the width and height to the image's aspect ratio. GetImage decodes the data, redraws it
 * with reduced alpha and any watermark, and records the redrawn bitmap as base64 in picDataB64. It
 * then either grays the bitmap or passes it through the native transparency routine by way of temp
 * files. The overload taking a count cuts the redrawn picture into equal vertical strips and
 * returns one image per strip.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml;
using System.Drawing;

using TGTextSharp.text;
using TGTextSharp.text.pdf;
using LanvaNia.tgtext.util;
using Image = TGTextSharp.text.Image;

namespace LanvaNia.tgtext.seal
{
    class SES_ESPictrueInfo
    {
        /// <summary>
        /// Built only in LoadByXML, and only when a watermark element is given; while it stays
        /// null, opacityImgalpha draws no watermark.
        /// </summary>
        SES_WaterMark wm;
        /// <summary>
        /// Set by LoadByXML; 0 makes opacityImgalpha apply the alpha color matrix, and any other
        /// value copies the pixels unchanged.
        /// </summary>
        int isBlock ;
        /// <summary>
        /// Native routine that reads sourceFile and writes despFile; GetTransparentImage treats an
        /// lRes left at 0 as success.
        /// </summary>
        [DllImport("TGImageTools.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern long FormartTransparent(String sourceFile, String despFile, ref long lRes);

        /// <summary>
        /// The data element carries picDataB64 rather than the loaded data, so it stays empty until
        /// GetImage has stored a redrawn bitmap through GetBitmapB64Str.
        /// </summary>
        public string GetXMLStr()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("<PictrueInfo>");
            sb.Append("<type>");
            sb.Append(type);
            sb.Append("</type>");
            sb.Append("<data>");
            sb.Append(picDataB64);
            sb.Append("</data>");
            sb.Append("<width>");
            sb.Append(width.ToString());
            sb.Append("</width>");
            sb.Append("<height>");
            sb.Append(height.ToString());
            sb.Append("</height>");
            sb.Append("</PictrueInfo>");
            return sb.ToString();
        }

        private string type = "";
        private string data = "";
        private float width = 0;
        private float height = 0;
        /// <summary>
        /// Checked together with isSealToGray: only the pair 5 and 1 sends images down the
        /// grayscale path. LoadByXML never sets it, so callers set it through ProjectFlag.
        /// </summary>
        private int m_ProjectFlag = 0;
        /// <summary>
        /// Built by GetBitmapB64Str from redrawn bitmaps; several strips are joined with '|'.
        /// </summary>
        private string picDataB64 = "";
        private int isSealToGray = 0;

        public SES_ESPictrueInfo()
        {
        }

        public SES_ESPictrueInfo(string imgB64)
        {
            data = imgB64;
        }

        public string Data
        {
            get { return data; }
            set { data = value; }
        }

        public float Width
        {
            get { return width; }
            
            set { width = value; }
        }

        public float Height
        {
            get { return height; }
            set { height = value; }
        }

        public int ProjectFlag
        {
            get { return m_ProjectFlag; }
            set { m_ProjectFlag = value; }
        }

        public int IsSealToGray
        {
            get { return isSealToGray; }
            set { isSealToGray = value; }
        }

        public SES_WaterMark WaterMark
        {
            get { return this.wm; }
            set { this.wm = value; }
        }

        /// <summary>
        /// Splits the loaded data on '|'; data with no separator gives a one-element array.
        /// </summary>
        public string[] PicDataB64List()
        {
            return this.data.Split('|');
        }

        /// <summary>
        /// 按图片比例调整印章尺寸
        /// </summary>
        /// <returns></returns>
        public int ReSetSealSize()
        {
            try
            {
                byte[] dataSrc = Convert.FromBase64String(data);
                System.IO.MemoryStream ms = new System.IO.MemoryStream(dataSrc, 0, dataSrc.Length);

                System.Drawing.Image img = System.Drawing.Image.FromStream(ms);
                float imgWidth = img.Width;
                float imgHeight = img.Height;
                img.Dispose();

                // Each scale is pixels per unit of the stored box. Example: box 40x40 and image
                // 200x100 give wScale 5 and hScale 2.5, so height becomes 100 / 5 = 20 and the box
                // is 40x20, which keeps the 2:1 ratio. The stored width and height need to be
                // nonzero for the scales to be finite.
                float wScale = imgWidth / width;
                float hScale = imgHeight / height;
                // The side with the larger scale is kept and the other side shrinks, so the box
                // never grows.
                if(wScale>hScale)
                {
                    height = imgHeight / wScale;
                }
                else
                {
                    width = imgWidth / hScale;
                }
            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex.Message);
            }
            // Returns 0 even when decoding fails; the failure only shows in the log.
            return 0;
        }

        /// <summary>
        /// 0 成功
        /// 1 异常
        /// 2 xml验证出错
        /// </summary>
        /// <param name="sealInfo"></param>
        /// <returns></returns>
        public int LoadByXML(XmlElement sealInfo, XmlElement wmEle, int isBlock)
        {
            // Fields are overwritten one at a time as they are read, so an early return of 2 can
            // leave earlier fields updated and later ones unchanged.
            try
            {
                XmlElement picInfo = null;
                string tempData = null;

                picInfo = XmlUtil.GetElement(sealInfo, "PictrueInfo");
                if (null == picInfo)
                {
                    return 2;
                }

                tempData = XmlUtil.GetElementText(picInfo, "type");
                if (string.IsNullOrEmpty(tempData))
                {
                    return 2;
                }
                type = tempData;

                tempData = XmlUtil.GetElementText(picInfo, "data");
                if (string.IsNullOrEmpty(tempData))
                {
                    return 2;
                }
                data = tempData;

                tempData = XmlUtil.GetElementText(picInfo, "width");
                if (string.IsNullOrEmpty(tempData))
                {
                    return 2;
                }
                // Convert.ToSingle(string) parses with the current culture, so a decimal written
                // as "1.5" depends on the machine's settings; a value it cannot parse throws and
                // returns 1.
                width = Convert.ToSingle(tempData);

                tempData = XmlUtil.GetElementText(picInfo, "height");
                if (string.IsNullOrEmpty(tempData))
                {
                    return 2;
                }
                height = Convert.ToSingle(tempData);


                //修改印章背景色开始
                XmlElement propInfo = null;
                propInfo = XmlUtil.GetElement(sealInfo, "PropertyInfo");
                if (null != propInfo)
                {
                    int sealType = 0;
                    //印章类型
                    tempData = XmlUtil.GetElementText(propInfo, "type");
                    if (!string.IsNullOrEmpty(tempData))
                    {
                        sealType = Convert.ToInt32(tempData);
                    }
                    //是否印章灰色或黑白，默认1 灰色
                    tempData = XmlUtil.GetElementText(propInfo, "isSealToGray");
                    // An explicit isSealToGray wins. When it is missing, a PropertyInfo type of 1
                    // turns gray on and any other type turns it off. If PropertyInfo itself is
                    // absent, the field keeps its previous value.
                    if (!string.IsNullOrEmpty(tempData))
                        isSealToGray = Convert.ToInt32(tempData);
                    else
                        if (1 == sealType)
                            isSealToGray = 1;
                        else
                            isSealToGray = 0;
                }
                //修改印章背景色结束
                //水印处理开始
                if (null != wmEle)
                {
                    // The result of the watermark's load is not checked here, and the object is
                    // kept either way.
                    wm = new SES_WaterMark();
                    wm.LoadByXML(wmEle);
                }
                //水印处理结束
                this.isBlock = isBlock;
                // Runs last so that the fit uses the width, height and data just loaded.
                ReSetSealSize();
            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex.Message);
                return 1;
            }
            return 0;
        }


        public Bitmap opacityImgalpha(System.Drawing.Image image, int width, int height, int srcX, int srcY
            , float alpha = 0.9f)
        {

            // Identity matrix except the fourth row, which multiplies each pixel's alpha by alpha.
            // With the default 0.9, an opaque pixel (255) comes out at about 229.
            float[][] matrixItems =
            {
            new float[] {1, 0, 0, 0, 0},
            new float[] {0, 1, 0, 0, 0},
            new float[] {0, 0, 1, 0, 0},
            new float[] {0, 0, 0, alpha, 0},
            new float[] {0, 0, 0, 0, 1}};

            System.Drawing.Imaging.ColorMatrix clrMatrix = new System.Drawing.Imaging.ColorMatrix(matrixItems);
            System.Drawing.Imaging.ImageAttributes imgAttributes = new System.Drawing.Imaging.ImageAttributes();
            imgAttributes.SetColorMatrix(clrMatrix, System.Drawing.Imaging.ColorMatrixFlag.Default, System.Drawing.Imaging.ColorAdjustType.Bitmap);


            System.Drawing.Bitmap bmpTmp = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmpTmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
            // The source rectangle starts at srcX, srcY and has the same width and height as the
            // target, so pixels are copied at 1:1 with no scaling.
            if (isBlock == 0)
                g.DrawImage(image, new System.Drawing.Rectangle(0, 0, width, height), srcX, srcY, width, height, System.Drawing.GraphicsUnit.Pixel, imgAttributes);
            else
                g.DrawImage(image, new System.Drawing.Rectangle(0, 0, width, height), srcX, srcY, width, height,
                                       System.Drawing.GraphicsUnit.Pixel);


            // The watermark is sized to the source image and receives the same attributes, so an
            // image watermark is also faded by the alpha matrix.
            if (null != wm)
            {
                //绘制水印
                wm.DrawWaterMark(g, image.Width, image.Height, imgAttributes);
            }

            g.Dispose();
            imgAttributes.Dispose();
            return bmpTmp;
        }
        /// <summary>
        /// 把图片转换为半透明色
        /// </summary>
        /// <param name="bmpTmp"></param>
        /// <returns></returns>
        public Image GetTransparentImage(Bitmap bmpTmp)
        {
            TGTextSharp.text.Image img = null;
            string FileTempDir = System.IO.Path.GetTempPath();
            string tempSuffix = ".png";
            // Both names take the same tick count and differ only by prefix. Both files are
            // removed in finally, whether the native call succeeds or not.
            string sourceFile = FileTempDir + "\\sourceFile" + System.Environment.TickCount + tempSuffix;
            string desFile = FileTempDir + "\\despFile" + System.Environment.TickCount + tempSuffix;
            try
            {
                
                bmpTmp.Save(sourceFile);
                long flag = 0;
                FormartTransparent(sourceFile, desFile, ref flag);

                // Any nonzero flag leaves img null, and callers then fall back to building the
                // image straight from the bitmap.
                if (0 == flag)
                {
                    img = TGTextSharp.text.Image.GetInstance(desFile);
                }
            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex.Message);
            }
            finally
            {
                System.IO.File.Delete(sourceFile);
                System.IO.File.Delete(desFile);
            }
            return img;
        }

        /// <summary>
        /// 将彩色图片转换为灰色图片
        /// </summary>
        /// <param name="bmp">要变换的图片</param>
        /// <returns>转换后的图片 </returns>
        public static Bitmap ToGray(Bitmap bmp)
        {
            // Works in place, one pixel at a time, so the returned bitmap is the same object that
            // was passed in.
            for (int i = 0; i < bmp.Width; i++)
            {
                for (int j = 0; j < bmp.Height; j++)
                {
                    Color curColor = bmp.GetPixel(i, j);
                    // Weighted luminance that keeps alpha. Example: R 200, G 100, B 50 gives 60 +
                    // 59 + 5.5 = 124.5, truncated to 124.
                    int newColor = (int)(curColor.R * 0.3 + curColor.G * 0.59 + curColor.B * 0.11);
                    Color newpixelColor = Color.FromArgb(curColor.A, newColor, newColor, newColor);
                    bmp.SetPixel(i, j, newpixelColor);
                }
            }

            return bmp;
        }

        /// <summary>
        /// 0 成功
        /// 1 失败
        /// </summary>
        /// <param name="bmp"></param>
        /// <returns></returns>
        public int GetBitmapB64Str(Bitmap bmp, int index = 0)
        {
            try
            {
                string FileTempDir = System.IO.Path.GetTempPath();
                string tempSuffix = ".png";
                string sourceFile = FileTempDir + "\\bmpFile" + System.Environment.TickCount + tempSuffix;
                bmp.Save(sourceFile);
                System.IO.Stream fs;
                if (System.IO.File.Exists(sourceFile))
                {
                    fs = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                    if (null != fs)
                    {
                        byte[] imageByte = new byte[fs.Length];
                        fs.Read(imageByte, 0, (int)fs.Length);

                        // Index 0 or 1 replaces the stored string, and higher indexes append with
                        // a '|' separator. GetImage(int) passes i + 1, so strip 1 starts a fresh
                        // list and later strips extend it.
                        if (index <= 1)
                        {
                            picDataB64 = Convert.ToBase64String(imageByte);
                        }
                        else
                        {
                            picDataB64 += "|";
                            picDataB64 += Convert.ToBase64String(imageByte);
                        }
                        fs.Close();
                    }
                    System.IO.File.Delete(sourceFile);
                }
            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex.Message);
                return 1;
            }

            return 0;
        }


        /// <summary>
        /// 获取印章图片
        /// </summary>
        /// <returns></returns>
        public Image GetImage()
        {
            // An empty or null data string returns null without logging; bad base64 or image data
            // is logged and also returns null.
            if (null == data || data.Equals(""))
            {
                return null;
            }
            Image img = null;
            try
            {
                byte[] dataSrc = Convert.FromBase64String(data);
                System.IO.MemoryStream ms = new System.IO.MemoryStream(dataSrc, 0, dataSrc.Length);
                System.Drawing.Image srcImage = System.Drawing.Image.FromStream(ms);

                System.Drawing.Bitmap bmpTmp = opacityImgalpha(srcImage, srcImage.Width, srcImage.Height, 0, 0);

                // Stores the redrawn bitmap before any graying, so picDataB64 holds the colored
                // version even on the gray path.
                GetBitmapB64Str(bmpTmp);
                // The gray path skips the native transparency step. Otherwise the native result is
                // used when it loads, and the PNG built from the bitmap is the fallback.
                if (5 == m_ProjectFlag && 1 == isSealToGray)
                {
                    bmpTmp = ToGray(bmpTmp);
                    img = TGTextSharp.text.Image.GetInstance(bmpTmp, System.Drawing.Imaging.ImageFormat.Png);
                }
                else if (null == (img = GetTransparentImage(bmpTmp)))
                {
                    img = TGTextSharp.text.Image.GetInstance(bmpTmp, System.Drawing.Imaging.ImageFormat.Png);
                }
                bmpTmp.Dispose();
                srcImage.Dispose();
            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex.Message);
                return null;
            }
            return img;
        }

        /// <summary>
        /// 从完整的图片中指定位置切割出一张图片
        /// </summary>
        /// <param name="fullBmp"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="srcX"></param>
        /// <param name="srcY"></param>
        /// <returns></returns>
        private System.Drawing.Bitmap DivisionBmp(Bitmap fullBmp, int width, int height, int srcX, int srcY)
        {
            // Copies a width by height region starting at srcX, srcY into a new 32-bit ARGB bitmap
            // at 1:1 scale.
            System.Drawing.Bitmap bmpTmp = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmpTmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
            g.DrawImage(fullBmp, new System.Drawing.Rectangle(0, 0, width, height), srcX, srcY, width, height, System.Drawing.GraphicsUnit.Pixel);
            g.Dispose();
            return bmpTmp;
        }

        /// <summary>
        /// 根据参数sealCount的值对印章进行等分，获得多枚印章
        /// </summary>
        /// <param name="sealCount"></param>
        /// <returns></returns>
        public List<Image> GetImage(int sealCount)
        {
            List<Image> imgLst = new List<Image>();
            try
            {
                // A sealCount of 0 throws a divide-by-zero that is caught, so the method returns
                // null. Integer division drops leftover columns: a 101-pixel-wide image cut into 2
                // gives strips 50 wide, and the last column is not used.
                byte[] dataSrc = Convert.FromBase64String(data);
                System.IO.MemoryStream ms = new System.IO.MemoryStream(dataSrc, 0, dataSrc.Length);
                System.Drawing.Image img = System.Drawing.Image.FromStream(ms);
                //将已完整的印章等分为多枚印章
                int divisionWidth = img.Width / sealCount;
                //对完整的印章图片进行透明度设置，并以新的图片返回
                System.Drawing.Bitmap opacityBmp = opacityImgalpha(img, img.Width, img.Height, 0, 0);
                //临时切割后的印章图片
                System.Drawing.Bitmap divisionBmp = null;
                //切割后的印章图片进行透明度处理后得到的最终图片
                Image pieceImage = null;
                // Strip i starts at x = i * divisionWidth and covers the full height.
                for (int i = 0; i < sealCount; i++)
                {
                    //按图片切割方式切割印章
                    divisionBmp = DivisionBmp(opacityBmp, divisionWidth, img.Height, i * divisionWidth, 0);
                    // Passing i + 1 makes strip 1 replace picDataB64 and each later strip append
                    // to it, so after the loop it holds every strip in order, joined with '|'.
                    GetBitmapB64Str(divisionBmp, i + 1);
                    // The same gray, native-transparency and fallback choice as GetImage, applied
                    // to each strip.
                    if(5== m_ProjectFlag && 1== isSealToGray)
                    {
                        divisionBmp = ToGray(divisionBmp);
                        pieceImage = TGTextSharp.text.Image.GetInstance(divisionBmp, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    else if (null == (pieceImage = GetTransparentImage(divisionBmp)))
                    {
                        pieceImage = TGTextSharp.text.Image.GetInstance(divisionBmp, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    imgLst.Add(pieceImage);
                    divisionBmp.Dispose();
                }
                opacityBmp.Dispose();
                img.Dispose();
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return null;
            }
            return imgLst;
        }
    }

}
