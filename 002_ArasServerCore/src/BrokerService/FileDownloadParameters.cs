/// <summary>
/// What a file download token is issued for or checked against: the file and the database it is
/// in. The broker's contract names it in the global namespace with lower-case fields.
/// </summary>
public class FileDownloadParameters
{
    public string fileId;

    public string dbName;
}
