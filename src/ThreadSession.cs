/*
 * Pairs a ConnectionData with an MDIChild through two public fields.
 */
namespace FoxTerm
{
    public class ThreadSession
    {
        public ConnectionData m_cd;
        public MDIChild m_mdiChild;
    }
}
