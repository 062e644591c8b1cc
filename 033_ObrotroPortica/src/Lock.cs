namespace Obrotro.Portica
{
	/// <summary>
	/// Lock class for condition variable.
	/// </summary>
	class Lock
	{
	}

}
