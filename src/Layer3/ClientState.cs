/*
 * Holds a client state as a JSON string fixed at construction.
 */
namespace Distropine.Layer3
{
	class ClientState
	{		
		public string JsonState{ get; private set; }

		public ClientState(string jsonState)
		{
			this.JsonState = jsonState;
		}
	}
}
