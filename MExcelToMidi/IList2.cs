/*
 * Declares a double-ended list contract for struct entries and its delegates.
 */
namespace MExcelToMidi {

	public interface IList2<T> where T : struct {
		void apply(entryHandler<T> handler);
		void clear();
		uint count { get; }
		bool empty { get; }
		void insertAfter(condition<T> cond, T value);
		void insertAtFront(T value);
		void insertAtRear(T value);
		T removeFromFront();
		T removeFromRear();
	};
	
	public delegate bool condition<T>(T value);
	
	/// <summary>
	/// The ref parameter lets a handler alter the entry value it is given.
	/// </summary>
	public delegate void entryHandler<T>(ref T entryValue);
}
