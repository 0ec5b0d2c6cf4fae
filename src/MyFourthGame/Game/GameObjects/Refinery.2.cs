using System;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
	/// <summary>
	/// Refinery that stores collected star resources per faction and issues queue tickets to
	/// collectors.
	/// </summary>
	public class Refinery : Building, IRenderable
	{
		public Refinery(string uniqueId, bool movable)
			: base(uniqueId, movable, "Buildings/refinery_01.png")
		{
			Entity.Width = 200;
			Entity.Height = 250;
		}

		public override float VisionRadius => 500f;
		public override BuildingPurpose Purpose => BuildingPurpose.Refinery;

		// NOTE: CANONICAL CORE REFERENCE - DO NOT DELETE WITHOUT COORDINATED REPLACEMENT/CLEANUP
		public override Vector3 ReturnPoint =>
			new Vector3(WorldPosition.X + Width * 0.5f, WorldPosition.Y + Height * 0.8f, 0f);

		// The tiny area just below the refinery where harvesters are considered
		// "there" or unloading - adjust as needed

		/// <summary>First-come queue ticket issued to the most recently requested Collector.</summary>
		public long HighestIssuedQueueTicket { get; private set; }

		/// <summary>Collector currently spending time on the service-road driveway.</summary>
		public long DrivewayExitTicket { get; private set; }

		/// <summary>
		/// This overwrites any ticket already on the driveway without checking it.
		/// </summary>
		public void BeginDrivewayExit(long queueTicket)
		{
			DrivewayExitTicket = queueTicket;
		}

		public void CompleteDrivewayExit(long queueTicket)
		{
			// The clear only happens for the ticket that currently holds the driveway, so a late
			// completion from an earlier collector cannot free it. Ticket 0 means the driveway is
			// empty.
			if (queueTicket > 0L && DrivewayExitTicket == queueTicket)
				DrivewayExitTicket = 0L;
		}

		public void ClearStaleDrivewayExit()
		{
			DrivewayExitTicket = 0L;
		}

		/// <summary>
		/// A 100x20 strip centred horizontally and starting at the refinery's bottom edge.
		/// </summary>
		public FloatRect ArrivalBounds =>
			new FloatRect(
				WorldPosition.X + Width * 0.5f - 50f,
				WorldPosition.Y + Height,   // just under the refinery
				100f,
				20f
			);

		private long nextQueueTicket = 1L;

		/// <summary>
		/// Tickets start at 1 and increase strictly, so 0 can serve as the "none" value.
		/// </summary>
		public long TakeQueueTicket()
		{
			long ticket = nextQueueTicket++;
			HighestIssuedQueueTicket = ticket;
			return ticket;
		}

		public void ResetQueueTickets()
		{
			nextQueueTicket = 1L;
			HighestIssuedQueueTicket = 0L;
		}

		public float FriendlyStoredStarResources { get; private set; }
		public float HostileStoredStarResources { get; private set; }
		public float StoredStarResources => FriendlyStoredStarResources + HostileStoredStarResources;
		/// <summary>
		/// Capacity is float.MaxValue, so AvailableStarStorage effectively never limits how much is
		/// stored.
		/// </summary>
		public float StarStorageCapacity => float.MaxValue;
		public float AvailableStarStorage => MathF.Max(0f, StarStorageCapacity - StoredStarResources);

		public float StoreStars(float amount, Faction faction)
		{
			// Zero or negative amounts store nothing and return 0.
			if (amount <= 0f)
				return 0f;

			float stored = MathF.Min(amount, AvailableStarStorage);
			// Any faction other than Friendly is counted as hostile.
			if (faction == Faction.Friendly)
				FriendlyStoredStarResources += stored;
			else
				HostileStoredStarResources += stored;

			return stored;
		}


		public override FloatRect CollisionBounds
			=> new FloatRect(WorldPosition.X, WorldPosition.Y, Width, Height * 0.65f);

		public void Render(IRenderer renderer)
		{
			if (PlacementSystem.Ghost != this)
				return; // draw normally only when NOT being placed

			renderer.DrawSpriteTinted(
				Sprite,
				WorldPosition,
				Width,
				Height,
				new EngineColor(255, 255, 255, 128)
			);
		}
	}
}
