/*
 * Declares the COM interface of a PDF signing plugin, identified by its Guid; it holds no code, so
 * all behaviour lives in the implementing class. Each member has a fixed DispId used by late-bound
 * callers. With no InterfaceType attribute, .NET exposes the interface as dual, so early-bound
 * callers also depend on member order. Arguments and results are only strings, ints, floats and
 * bools, so binary data such as signatures and hashes travels as Base64 text.
 */
using System.Runtime.InteropServices;



namespace LanvaNia
{
    // 签章插件
    [Guid("2E84F04E-8BEF-4c82-A9C4-F38512722333")]
    public interface PDFSignInterface
    {
        /// <summary>
        /// Renumbering any DispId or reordering these members breaks callers built against the
        /// current numbers and vtable slots.
        /// </summary>
        [DispId(1)]
        int SetReader(string srcFile, string srcPwd);

        /// <summary>
        /// All signature settings arrive as one XML string, so adding a setting changes the
        /// expected XML rather than this method signature.
        /// </summary>
        [DispId(2)]
        int SetSignatureInfo(string xmlInfo);

        [DispId(3)]
        int CreateSignStamper();

        /// <summary>
        /// Takes no argument, so its result can only come from state held by the implementing
        /// object.
        /// </summary>
        [DispId(4)]
        string GetFileContent();

        /// <summary>
        /// The signature result and the hash both arrive as Base64 strings because COM string
        /// parameters carry text, not byte arrays.
        /// </summary>
        [DispId(5)]
        int AddSignData(string signResultB64, string hashB64);

        /// <summary>
        /// Takes no file path, so the Base64 output depends on earlier calls made on the same
        /// object.
        /// </summary>
        [DispId(6)]
        string GetOutputB64();

        // 读取Base64格式的源文件，直接加载read
        [DispId(7)]
        int SetReaderByte(string srcByteB64);

        // 获取签章时间
        [DispId(8)]
        string GetSignDate();
        
        // 获取关键字位置
        [DispId(9)]
        string SearchKeyword(string fileName, string keyword);

        // 根据文字生成图片
        [DispId(10)]
        string GenerateImage(string textContent, int fontType, float fontSize, string color, float imgWidth, float imgHeight);

        // 获取所有印章对象
        [DispId(11)]
        string GetAllSignature(string filePath);

        // 验证签名
        [DispId(12)]
        int IsSignature(string filePath, int xrefId);

        // 解析签名
        [DispId(13)]
        string GetSignatureInfo(string filePath, int xrefId);

        // 获取证书
        [DispId(14)]
        string GetSignCert(string filePath, int xrefId);

        // 删除pdf中的一个印章对象
        [DispId(15)]
        int DeleteSignature(string filePath, int xrefId, string certB64);

        // 添加二维码方法
        [DispId(16)]
        string AddQRCode(string filePath, string text, int page, float posX, float posY, int xrefId);

        // word转pdf
        [DispId(17)]
        int ConvertWordToPdf(string srcFilePath, string dstFilePath);

        // word转pdf(插件版)
        [DispId(18)]
        int ConvertWordToPdfByPlugin(string sourceFilePath, string destFilePath);

        // tif转pdf
        [DispId(19)]
        int ConvertTifToPdf(string sourceFilePath, string destFilePath);

        // 图片转pdf
        [DispId(20)]
        int ConvertPicToPdf(string sourceFilePath, string destFilePath);

        // wps转pdf
        [DispId(21)]
        int ConvertWPSToPdf(string sourceFilePath, string destFilePath);

        /// <summary>
        /// Like GetFileContent, this takes no argument; the Ex variants at DispIds 47 and 48 take a
        /// path and xrefId instead.
        /// </summary>
        [DispId(22)]
        string GetFileContentHash();

        /// <summary>
        /// Page and type are passed as strings, not numbers, so the implementation defines their
        /// format.
        /// </summary>
        [DispId(23)]
        string GetSignatureByFilter(string filePath, string page, string type);

        [DispId(24)]
        int AddWaterMark(string fileName, string outPath, string imgB64, int x, int y);

        /// <summary>
        /// Together with ClearMergeInfo, this takes no arguments, so the pair can only read and
        /// reset state kept by the implementing object between calls.
        /// </summary>
        [DispId(25)]
        string GetMergeInfo();

        [DispId(26)]
        int ClearMergeInfo();

        /// <summary>
        /// Late-bound callers resolve names through IDispatch, which normally ignores case, so a
        /// new member spelled MergePdf would clash with this one.
        /// </summary>
        [DispId(27)]
        int mergePdf(string fileName, string password, string mergeInfo, string resulFilePath);

        [DispId(28)]
        int MergePdfFile(string srcFile1, string srcFile2, string dstFile);

        // 向pdf文件添加时间戳，返回base64
        [DispId(29)]
        string AddTimestamp(string signRes, string tsURL);

        // 获取合并印章的摘要
        [DispId(30)]
        string GetMergeHash();

        [DispId(31)]
        int AddMergeSignData(string signResult);


        [DispId(32)]
        int GetPageNum(string filePath);

        [DispId(33)]
        string GetAllSignatureOld(string filePath);

        [DispId(34)]
        string GetAllSignatureField(string filePath);

        /// <summary>
        /// Takes no arguments, so the progress value can only reflect work started by other calls
        /// on the same object.
        /// </summary>
        [DispId(35)]
        int GetSignatureProgress();

        [DispId(36)]
        int SetOutputToPdf(string pdfpath);

        // 批量删除印章 参数 印章序号,2c,3c,4c
        [DispId(37)]
        int DeleteAllSignature(string filePath, string xrefIds);

        // 增加图片印章
        [DispId(38)]
        int AddSignImage(string sourceFilePath, string despeFilePath, string infos);

        // 添加指纹签名
        [DispId(39)]
        int SetFingerSign(string sourceFilePath, string despeFilePath, string picPath, string contact, int pageNo, int posX, int posY, int width, int height);

        // 获取印章中附带的指纹 获取指纹模板
        [DispId(40)]
        string GetFingerTemplate(string filePath, int xrefId);

        // 删除印章中附带的指纹签名
        [DispId(41)]
        int DeleteFingerSign(string filePath, int xrefId);

        // 获取签章数量
        [DispId(42)]
        int GetSignNum(string filePath);

        /// <summary>
        /// A bool crosses COM as VARIANT_BOOL, where true is -1, so script callers may see -1
        /// rather than 1.
        /// </summary>
        [DispId(43)]
        bool MakeOutputB64AndLoad2Reader();

        [DispId(44)]
        int SetPdfPassword(string password, string filepath);

        [DispId(45)]
        int ChangePdfPassword(string sourcepath, string sourcepsw, string desppath, string desppsw, string despownerpsw, int permissions);

        // 获取印章内指定索引印章文件内容
        [DispId(47)]
        string GetFileContentEx(string filePath, int xrefId);

        // 获取印章内指定索引印章文件内容摘要
        [DispId(48)]
        string GetFileContentHashEx(string filePath, int xrefId);

        // 获取印章内指定索引印章的签名结果
        [DispId(49)]
        string GetSignResult(string filePath, int xrefId);

        // 设置项目名称
        [DispId(50)]
        int SetProjectFlag(int nFlag);

        // 获取PDF的印章数量
        [DispId(51)]
        int GetSealNumByFilter(string filePath, string page, string type);

        // 判断PDF中是否包含二维码
        [DispId(52)]
        bool IsQRCode(string filePath);

        // 添加水印(可以指定页码)
        [DispId(53)]
        int AddWaterMarkByPage(string fileName, string outPath, string imgB64, int x, int y, int page, float alpha, int rotate);

        // 文档添加二维码带透明度 缩放比例 缩放角度
        [DispId(54)]
        string AddQRCodeSG(string filePath, string text, int page, float x, float y, int xrefId, float alpha, float fZoom,
            int rotate);

        // 添加一个批注
        [DispId(55)]
        int AddComment(string srcFilePath, string despFilePath, int page, int posX, int posY, string content,
            string author, string date);

        // 解析PDF中的批注
        [DispId(56)]
        string GetComment(string filePath);

        // 删除第几页的第几条批注
        [DispId(57)]
        string RemoveComment(string srcFilePath, string despFilePath, int id, int page);

        // 合并批注
        [DispId(58)]
        int mergeComment(string fileName, string despFilePath, string password, string mergeInfo);

        // 将图片转换为指定宽高的PDF并进行图片透明度调整
        [DispId(59)]
        int ConvertPicToPdfEx(string picFilePath, string pdfFilePath, float pageWidth, float pageHeight, int picTrans,
            int nFlag);
    }
}
