// Stand-in for a drawing's transaction manager (Autodesk.AutoCAD.DatabaseServices.TransactionManager).
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class TransactionManager
    {
        internal TransactionManager()
        {
        }

        public Transaction StartTransaction()
        {
            return new Transaction();
        }
    }
}
