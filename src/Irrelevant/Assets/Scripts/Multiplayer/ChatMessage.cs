using System;
using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Multiplayer {
	/// <summary>
	/// A message from one player to the others.
	/// </summary>
	[Serializable]
	public class ChatMessage {
		/// <summary>
		/// The index in the PlayerInfoCollection of the sender.
		/// 0-7 for most games, but may be -1 if this message comes from the server.
		/// </summary>
		public int SenderIdx;
		
		/// <summary>
		/// If true, the message is public.
		/// </summary>
		public bool IsPublic;
		
		/// <summary>
		/// The indices of all recipients. 
		/// </summary>
		public List<int> ToList;
		
		/// <summary>
		/// The text the player entered.
		/// </summary>
		public string Text;

		/// <summary>
		/// Create a public message
		/// </summary>
		public ChatMessage(int senderIdx, string text) {
			SenderIdx = senderIdx;
			Text = text;
			// ToList stays null for public messages made here, so code reading it must handle
			// null.
			IsPublic = true;
		}

		/// <summary>
		/// Create a private message to a set of players.
		/// </summary>
		public ChatMessage(int senderIdx, string text, List<int> recipientIndices) {
			SenderIdx = senderIdx;
			Text = text;
			// The list is copied, so later changes to the caller's list do not change this
			// message.
			ToList = new List<int>(recipientIndices);
			// An empty recipient list produces a public message rather than a private message that
			// nobody receives.
			IsPublic = ToList.Count == 0;
		}
	}
}
