/*
 * Abstract base for a commitment one player owes another as the result of a negotiation. It saves
 * the two players as indices in Player.Players and keeps the Player objects as non-serialized
 * caches that are filled in on first access. The constructor records the negotiation and the
 * current turn. RecipricalObligation links the two halves of a mutual agreement. The virtual
 * members give defaults that subclasses can override.
 */
using System;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
	[Serializable]
	public abstract class ObligationBase
	{
		/// <summary>
		/// Not saved, so it is null after loading; the Giver getter fills it from _giverIndex when
		/// first read.
		/// </summary>
		[NonSerialized]
		private Player _giver;
		protected int _giverIndex;
		[NonSerialized]
		private Player _receiver;
		protected int _receiverIndex;
		protected Negotiation _negotiation;
		protected bool _expired;
		protected int _startTurn;
		protected ObligationBase _recipricalObligation;

		public abstract string Text { get; }

		public ObligationBase(Player giver, Player receiver, Negotiation neg)
		{
			this._giverIndex = giver.Index;
			this._receiverIndex = receiver.Index;
			this.Negotiation = neg;
			// StartTurn is the turn on which the obligation was created.
			this.StartTurn = GameController.CurrentTurn;
		}

		protected ObligationBase()
		{ }


		public Player Giver
		{
			get
			{
				if (_giver == null)
					_giver = Player.Players[_giverIndex];
				return _giver;
			}
			set
			{
				// The setter updates the index and the cached player together, so the saved index
				// stays in step with the cache.
				_giverIndex = value.Index;
				_giver = value;
			}
		}

		public Player Receiver
		{
			get
			{
				if (_receiver == null)
					_receiver = Player.Players[_receiverIndex];
				return _receiver;
			}
			set
			{
				_receiverIndex = value.Index;
				_receiver = value;
			}
		}

		public Negotiation Negotiation
		{
			get
			{
				return _negotiation;
			}
			private set
			{
				_negotiation = value;
			}
		}

		public bool Expired
		{
			get
			{
				return this._expired;
			}
			set
			{
				this._expired = value;
			}
		}

		public int StartTurn
		{
			get
			{
				return this._startTurn;
			}
			private set
			{
				this._startTurn = value;
			}
		}

		public ObligationBase RecipricalObligation
		{
			get { return this._recipricalObligation; }
			set { this._recipricalObligation = value; }
		}

		public virtual bool DoNotDisplay
		{
			get
			{
				return false;
			}
		}

		public virtual bool RequiresKeepPeace
		{
			get
			{
				return false;		// You should NOT be able to give KeepPeace to forestall another
			}
		}

		public virtual void EndOfRoundUpdate()
		{
		}

		public virtual bool CancelIfAtWar()				// should this obligation be cancelled if we go to war?
		{
			return true;
		}

		public virtual bool CanCancel()
		{
			// By default an obligation can be cancelled.
			return true;
		}
	}
}
