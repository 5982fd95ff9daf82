/// <summary>
/// Declares a nongeneric iterator core with MoveNext, GetCurrent and Reset, plus generic and
/// disposable layers and a comparer delegate over HttpExchange.
/// </summary>
internal interface ISequence<T0> : IIterable {
	IIterator<T0> GetEnumerator();
}

internal interface IIterable {
	IIteratorCore GetIterator();
}

internal delegate int ItemComparer(HttpExchange exchange);

internal interface IIterator<T0> : IIteratorCore, IDisposableResource {
	[System.Runtime.CompilerServices.SpecialName]
	new T0 GetCurrent();
}

internal interface IIteratorCore {
	bool MoveNext();

	object GetCurrent();

	void Reset();
}

internal interface IDisposableResource {
	void Dispose();
}
