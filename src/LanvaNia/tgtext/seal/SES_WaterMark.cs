/*
 * Describes an optional watermark drawn onto a seal picture: text when type is 1, or an image
 * loaded from a file path when type is 2, with an RGB color for text. LoadByXML sets isUseWM only
 * after every check passes, and GetWaterMarkInfo returns null until then. DrawWaterMark is called
 * with the Graphics of the redrawn seal and picks one of the two private drawers.
 */
using System;
using System.Xml;

using TGTextSharp.text;
using TGTextSharp.text.pdf;
using LanvaNia.tgtext.util;

namespace LanvaNia.tgtext.seal
{
    class SES_WaterMark
    {
         /// <summary>
         /// 1 means text and 2 means an image file; any other value makes DrawWaterMark draw
         /// nothing.
         /// </summary>
         int type = 1;
         string content;
         string imgPath;
         /// <summary>
         /// Gates GetWaterMarkInfo only; DrawWaterMark does not read it.
         /// </summary>
         bool isUseWM = false;
         /// <summary>
         /// The color parts default to 0 and are used directly as the RGB values of the text brush.
         /// </summary>
         int red ;
         int green ;
         int blue ;

        public int Type
        {
            get { return type; }
        }

        /// <summary>
        /// "<type>2</type>"
        /// "<content>水印</content>"
        /// "<imgPath></imgPath>"
        /// "<red>255</red>"
        /// "<green>0</green>"
        /// "<blue>0</blue>"
        /// </summary>
        /// <returns></returns>
        public string GetWaterMarkInfo()
        {
            // Fields are written unescaped, so the caller gets the raw text.
            if(!isUseWM)
                return null;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("<type>").Append(type).Append("</type>");
            sb.Append("<content>").Append(content).Append("</content>");
            sb.Append("<imgPath>").Append(imgPath).Append("</imgPath>");
            sb.Append("<red>").Append(red).Append("</red>");
            sb.Append("<green>").Append(green).Append("</green>");
            sb.Append("<blue>").Append(blue).Append("</blue>");
            return sb.ToString();
        }

        /// <summary>
        /// 0 成功；
        /// 1 异常；
        /// 2 xml验证失败。
        /// </summary>
        /// <param name="wmEle"></param>
        /// <returns></returns>
        public int LoadByXML(XmlElement wmEle)
        {
            try
            {
                // Cleared first, so a failed or partial load leaves the watermark marked unused.
                isUseWM = false;
                string temp = null;
                if(null == wmEle)
                {
                    return 2;
                }

                temp = XmlUtil.GetElementText(wmEle, "type");
                // Empty elements keep the fields' previous values, so a reload can mix old and new
                // settings.
                if (!string.IsNullOrEmpty(temp))
                    type = Convert.ToInt32(temp);

                temp = XmlUtil.GetElementText(wmEle, "content");
                if (!string.IsNullOrEmpty(temp))
                    content = temp;
                // Text watermarks need content and image watermarks need imgPath; missing ones
                // return 2.
                if(type == 1 && string.IsNullOrEmpty(content))
                {
                    return 2;
                }

                temp = XmlUtil.GetElementText(wmEle, "imgPath");
                if (!string.IsNullOrEmpty(temp))
                    imgPath = temp;
                if (type == 2 && string.IsNullOrEmpty(imgPath))
                {
                    return 2;
                }

                temp = XmlUtil.GetElementText(wmEle, "red");
                // A non-numeric color throws and returns 1. Values outside 0 to 255 are accepted
                // here, but Color.FromArgb rejects them when the text is drawn.
                if (!string.IsNullOrEmpty(temp))
                    red = Convert.ToInt32(temp);
                temp = XmlUtil.GetElementText(wmEle, "green");
                if (!string.IsNullOrEmpty(temp))
                    green = Convert.ToInt32(temp);
                temp = XmlUtil.GetElementText(wmEle, "blue");
                if (!string.IsNullOrEmpty(temp))
                    blue = Convert.ToInt32(temp);
            }
            catch (Exception ex)
            {
                //写日志
                tgLog.logWrite(ex.Message);
                return 1;
            }
            isUseWM = true;
            return 0;
        }


        public void DrawWaterMark(System.Drawing.Graphics grap, int width, int height, System.Drawing.Imaging.ImageAttributes imageAtt)
        {
            if (type == 1)
                DrawWMString(grap, width, height);
            if (type == 2)
                DrawWMImage(grap, width, height, imageAtt);
        }

        /// <summary>
        /// 绘制文字类型的的印章水印
        /// </summary>
        private void DrawWMString(System.Drawing.Graphics grap, int width, int height)
        {
            // Sizes are tried from largest to smallest, and the first one whose measured width
            // fits inside the target width is used. If none fits, the loop ends with size 4. Both
            // widths are cast to ushort before they are compared.
            int[] fontSize ={ 90, 80, 70, 60, 50, 48, 46, 44, 42, 40, 38, 36, 34, 32, 30, 28, 26, 24, 22, 20, 18, 16, 14, 12, 10, 8, 6, 4 };
            System.Drawing.Font drawFont = null;
            System.Drawing.SizeF textSize = new System.Drawing.SizeF();
            for (int i = 0; i < fontSize.Length; i++)
            {
                // Each trial font is disposed before the next is made, so only the chosen font is
                // still alive after the loop.
                if (null != drawFont) drawFont.Dispose();
                drawFont = new System.Drawing.Font("Arial Black", fontSize[i], System.Drawing.FontStyle.Bold);
                textSize = grap.MeasureString(content, drawFont);
                if ((ushort)textSize.Width < (ushort)width)
                {
                    break;
                }
            }

            // Create string formatting options (used for alignment)
            System.Drawing.StringFormat format = System.Drawing.StringFormat.GenericDefault;

            // Draw semi-transparent string
            System.Drawing.Brush b = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(50, red, green, blue));//分别为透明度，R,G,B。 
            grap.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            // Centers the text on both axes, using the measured size of the chosen font.
            grap.DrawString(content, drawFont, b, (width - textSize.Width) / 2, height / 2 - textSize.Height / 2, format);
            b.Dispose();
            drawFont.Dispose();
        }

        private void DrawWMImage(System.Drawing.Graphics grap, int width, int height, System.Drawing.Imaging.ImageAttributes imageAtt)
        {
            // A missing file draws nothing, and no error is raised.
            if (System.IO.File.Exists(imgPath))
            {
                using(System.Drawing.Image imgW = System.Drawing.Image.FromFile(imgPath))
                {
                    // The watermark image is scaled into the top-left quarter of a canvas the
                    // seal's size, so it covers half the width and half the height.
                    System.Drawing.Bitmap bmpTmp = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using (System.Drawing.Graphics grapTmp = System.Drawing.Graphics.FromImage(bmpTmp))
                        grapTmp.DrawImage(imgW, new System.Drawing.Rectangle(0, 0, width / 2, height / 2), new System.Drawing.Rectangle(0, 0, imgW.Width, imgW.Height), System.Drawing.GraphicsUnit.Pixel);

                    // White becomes transparent before drawing, so a white background in the
                    // watermark file does not cover the seal.
                    bmpTmp.MakeTransparent(System.Drawing.Color.White);
                    // Draws that half-size piece centered at width/4, height/4, using the caller's
                    // attributes. Example: a 200x100 seal gets a 100x50 watermark at (50, 25).
                    grap.DrawImage(bmpTmp, new System.Drawing.Rectangle(width / 4, height / 4, width / 2, height / 2), 0, 0, width / 2, height / 2, System.Drawing.GraphicsUnit.Pixel, imageAtt);
                    bmpTmp.Dispose();
                    imgW.Dispose();
                    
                }
            }
        }


    }
}
