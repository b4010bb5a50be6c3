/*
 * Supplies a license key as a constant string that is the same on every call.
 */
namespace KVMView
{
    /// <summary>
    /// Holds no state, so callers use the static method without creating an instance.
    /// </summary>
    public class LicenseManager
    {
        /// <summary>
        /// 获取KVMView的许可证密钥（固定值）
        /// </summary>
        /// <returns>许可证密钥字符串</returns>
        public static string GetLicenseKey()
        {
            // 返回默认许可证密钥
            return "XXXXX-XXXXX-XXXXX-XXXXX-XXXXX";
        }
    }
}
