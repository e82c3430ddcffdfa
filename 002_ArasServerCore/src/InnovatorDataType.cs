/*
 * Tags value types, for example those of database command parameters. Each member has its own
 * single bit, from 1 up to 16777216. The value 32768 is not used, and structured_ sits out of
 * numeric order between global_version_ and ubigint_.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal enum InnovatorDataType : int
    {
        undefined = 0,
        string_ = 1,
        text_ = 2,
        integer_ = 4,
        float_ = 8,
        decimal_ = 16,
        boolean_ = 32,
        date_ = 64,
        image_ = 128,
        md5_ = 256,
        sequence_ = 512,
        item_ = 1024,
        list_ = 2048,
        filter_list_ = 4096,
        color_list_ = 8192,
        color_ = 16384,
        formatted_text_ = 65536,
        foreign_ = 131072,
        ml_string_ = 262144,
        mv_list_ = 524288,
        global_version_ = 2097152,
        ubigint_ = 4194304,
        structured_ = 1048576,
        ansi_string_ = 8388608,
        ansi_text_ = 16777216,
    }
}
