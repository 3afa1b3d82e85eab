using Newtonsoft.Json;
using System;

namespace Intel.Cst.Client
{
	/// <summary>
	/// Provides a JSON-serializable human presence status packet.
	/// </summary>
	public readonly struct HumanPresenceStatusPacket : IEquatable<HumanPresenceStatusPacket>
	{
		/// <summary>
		/// Policy component of the human presence status.
		/// </summary>
		[JsonProperty(Required = Required.Always)]
		public readonly HumanPresenceStatus PolicyStatus;

		/// <summary>
		/// Sensor component of the human presence status.
		/// </summary>
		[JsonProperty(Required = Required.Always)]
		public readonly HumanPresenceStatus SensorStatus;

		/// <summary>
		/// Platform component of the human presence status.
		/// </summary>
		[JsonProperty(Required = Required.Always)]
		public readonly HumanPresenceStatus PlatformStatus;

		/// <summary>
		/// Constructs a new human presence status packet from the specified components.
		/// </summary>
		/// <param name="policyStatus">Policy component of the full human presence status.</param>
		/// <param name="sensorStatus">Sensor component of the full human presence status.</param>
		/// <param name="platformStatus">Platform component of the full human presence status.</param>
		public HumanPresenceStatusPacket(HumanPresenceStatus policyStatus, HumanPresenceStatus sensorStatus, HumanPresenceStatus platformStatus)
		{
			PolicyStatus = policyStatus;
			SensorStatus = sensorStatus;
			PlatformStatus = platformStatus;
		}

		/// <inheritdoc/>
		public override bool Equals(object obj)
		{
			if (obj is HumanPresenceStatusPacket packet)
			{
				return Equals(packet);
			}

			return false;
		}

		/// <inheritdoc/>
		public bool Equals(HumanPresenceStatusPacket other)
		{
			return PolicyStatus == other.PolicyStatus
				&& SensorStatus == other.SensorStatus
				&& PlatformStatus == other.PlatformStatus;
		}

		/// <inheritdoc/>
		public override int GetHashCode()
		{
			// Tuple hash over the same three fields Equals compares, so equal packets hash alike.
			return (PolicyStatus, SensorStatus, PlatformStatus).GetHashCode();
		}

		/// <inheritdoc/>
		public static bool operator ==(HumanPresenceStatusPacket lhs, HumanPresenceStatusPacket rhs)
		{
			return lhs.Equals(rhs);
		}

		/// <inheritdoc/>
		public static bool operator !=(HumanPresenceStatusPacket lhs, HumanPresenceStatusPacket rhs)
		{
			return !(lhs == rhs);
		}

		/// <inheritdoc/>
		public override string ToString()
		{
			// Enum values are written as names, not quoted, so this text is not valid JSON and
			// cannot be fed back to ParseHumanPresencePacket.
			return "{\"PolicyStatus\":" + PolicyStatus.ToString() +
				   ",\"SensorStatus\":" + SensorStatus.ToString() +
				   ",\"PlatformStatus\":" + PlatformStatus.ToString() +
				   "}";
		}
	}

	/// <summary>
	/// Provides utilities for parsing human presence status updates from event data,
	/// so that users are not required to manually deserialize the status packet.
	/// </summary>
	public static class HumanPresenceStatusParser
	{
		/// <summary>
		/// Attempts to parse the event data from CstClientEventArgs.EventPayload
		/// into a human presence status packet.
		/// </summary>
		/// <exception cref="FormatException">If the event data is invalid.</exception>
		public static object ParseHumanPresencePacket(string eventData)
		{
			try
			{
				// Required.Always makes a missing component throw JsonSerializationException,
				// which becomes a FormatException below. A null or empty eventData throws before
				// this catch is reached.
				var packet = JsonConvert.DeserializeObject<HumanPresenceStatusPacket>(eventData);

				// Newtonsoft accepts any integer for an enum field, so values outside
				// HumanPresenceStatus (for example 5) get past deserialization and are caught here
				// instead. INVALID (99) is defined and passes.
				if (!(Enum.IsDefined(typeof(HumanPresenceStatus), packet.PlatformStatus) &&
					  Enum.IsDefined(typeof(HumanPresenceStatus), packet.PolicyStatus) &&
					  Enum.IsDefined(typeof(HumanPresenceStatus), packet.SensorStatus)))
				{
					throw new FormatException("Unexpected presence status type in event data " + eventData + "!");
				}

				return packet;
			}
			catch (Exception ex) when (ex is JsonSerializationException || ex is JsonReaderException)
			{
				throw new FormatException("Unable to convert " + eventData + " to a presence status update packet!");
			}
		}
	}
}
