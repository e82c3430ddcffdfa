/*
 * Builds a File get request without applying it, selecting id, filename, file_type and keyed_name.
 * The file's FileType is nested with its View With relationships, limited to application 'SSVC',
 * which return each viewer's viewer_url. A null or empty fileId leaves out the id filter.
 */
using Aras.IOM;

namespace Aras.Server.FileRepresentations
{
    internal static class FileRepresentationUtils
    {
        internal static Item CreateFileRequest(Innovator innovator, string fileId = "")
        {
            var request = innovator.newItem("File", "get");
            request.setAttribute("select", "id,filename,file_type,keyed_name");

            if (!string.IsNullOrEmpty(fileId))
            {
                request.setProperty("id", fileId);
            }

            var fileType = innovator.newItem("FileType", "get");
            fileType.setAttribute("select", "id");

            var fileTypeViewer = fileType.createRelationship("View With", "get");
            fileTypeViewer.setAttribute("select", "related_id(viewer_url)");
            fileTypeViewer.setAttribute("where", "application='SSVC'");

            request.setPropertyItem("file_type", fileType);

            return request;
        }
    }
}
