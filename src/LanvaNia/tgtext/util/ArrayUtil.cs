/*
 * Linear search that reports whether an int array holds a value. A null array yields false, and
 * the scan stops at the first match.
 */
namespace LanvaNia.tgtext.util
{
    class ArrayUtil
    {
        /// <summary>
        /// 检查指定的int数组是否包含特定的元素
        /// </summary>
        /// <param name="pages"></param>
        /// <param name="page"></param>
        /// <returns></returns>
        public static bool ContainsInt(int[] pages, int page)
        {
            bool result = false;
            if(null==pages)
                return result;

            foreach (int p in pages)
            {
                if (p == page)
                {
                    result = true;
                    break;
                }
            }
            return result;
        }
    }
}
