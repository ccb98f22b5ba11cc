/*
 * Begin, Commit and Rollback shared by Transaction and NestedTransaction.
 */
namespace Dalsanix.Data
{
	public interface Transactional
	{
		void Begin ();
		void Commit ();
		void Rollback ();

	}
}
