/*
 * Each xProperty data type gets its own power of two, with gaps, e.g. item_ is 1024 (2^10) and
 * tinyint_ is 2097152 (2^21); the enum has no [Flags].
 */
namespace Aras.Server.Core
{
    internal enum InnovatorXPropertyDataType
    {
        undefined = 0,
        string_ = 1,
        text_ = 2,
        integer_ = 4,
        float_ = 8,
        decimal_ = 16,
        boolean_ = 32,
        date_ = 64,
        item_ = 1024,
        list_ = 2048,
        color_list_ = 8192,
        color_ = 16384,
        ml_string_ = 262144,
        mv_list_ = 524288,
        structured_ = 1048576,
        tinyint_ = 2097152
    };
}
