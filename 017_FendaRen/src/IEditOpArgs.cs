/*
 * Lets an edit operation report the text range it affected as two positions.
 */
namespace FendaRen {
	namespace Text {
		public interface IEditOpArgs {
			void GetRange(out TextPos _p0, out TextPos _p1);
		}
	}
}
