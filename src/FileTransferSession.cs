/*
 * Holds a file string together with the MDIChild window it is tied to.
 */
namespace FoxTerm {
	public class FileTransferSession {
		public string m_file;
		public MDIChild m_mdiChild;
	}
}
