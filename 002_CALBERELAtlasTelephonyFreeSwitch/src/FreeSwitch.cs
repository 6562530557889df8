using System.CodeDom.Compiler;
using System.Xml.Serialization;
using System;

#pragma warning disable 1591

#region General Enums

namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib
{
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.calberel.de")]
	public enum Language
	{
		UNKNOWN,
		/// <remarks/>
		DE,
		/// <remarks/>
		EN,
		/// <remarks/>
		FR,
		/// <remarks/>
		IT,
	}

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.calberel.de")]
	public enum Locked
	{
		/// <remarks/>
		None,

		/// <remarks/>
		True,

		/// <remarks/>
		False,
	}

	[Flags]
	public enum SoftphoneType
	{
		Unknown		=	0,		// 0x00
		Desktop		=	(1<<0),	// 0x01
		Mobile		=	(1<<1),	// 0x02
	}

	[Flags]
	public enum AnyDeviceSipReplacement
	{
		None = 0,
		FromHeader  = (1<<0),
		ClipHeader  = (1<<1),
		Both        = FromHeader | ClipHeader
	}

	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.calberel.de")]
	public enum Action
	{
		set,
		get,
		delete,
		cleanup,
		update,
		createCommon,
		unknown
	}
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.calberel.de")]
	public enum ActionExtension
	{
		None,
		UpdateMembers,
		UpdateRoom
	}


	[Flags]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.calberel.de")]
	public enum ActionExtensionFlags
	{
		Empty				= (1<<0),
		RoomSetHidden		= (1<<1),
		RoomSetFlags		= (1<<2),
		RoomAddFlags		= (1<<3),
		RoomRemoveFlags		= (1<<4),
		RoomToggleFlags		= (1<<5),
	}


	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.calberel.de")]
	public enum Result
	{
		notSet,
		nothingToDo,
		ok,
		error,
		partialSuccess
	}
	#endregion General Enums
	#region Conference Enums

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.calberel.de")]
	public enum FollowMe
	{
		/// <remarks/>
		ignored,

		/// <remarks/>
		enabled,

		/// <remarks/>
		disabled,
	}

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.calberel.de")]
	public enum Role
	{
		/// <remarks/>
		owner,

		/// <remarks/>
		moderator,

		/// <remarks/>
		member,
		unknown
	}

	/// <remarks/>
	[System.Flags()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.calberel.de")]
	public enum ConferenceFlags
	{
		EMPTY                   = (1<<0),
		RUNNING                 = (1<<1),
		LOCKED                  = (1<<2),
		WAIT_MOD                = (1<<3),
		RECORDING               = (1<<4),
		RECORDING_PAUSE         = (1<<5),
		ADHOC                   = (1<<6),
		HIDDEN                  = (1<<7),
	}

	/// <remarks/>
	[System.Flags()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.calberel.de")]
	public enum ConferenceMuteOnJoinFlags
	{
		None						=   (1<<0),	// 0x0000_0001
		ModeratorMute				=   (1<<1),	// 0x0000_0002
		ModeratorMuteAndLock		=   (1<<2),	// 0x0000_0004
		InternalMute				=   (1<<3),	// 0x0000_0008
		InternalMuteAndLock			=   (1<<4),	// 0x0000_0010
		ExternalMute				=   (1<<5),	// 0x0000_0020
		ExternalMuteAndLock			=   (1<<6),	// 0x0000_0040
		UnknownMute					=   (1<<7),	// 0x0000_0080
		UnknownMuteAndLock			=   (1<<8),	// 0x0000_0100
		MemberMute					=   (1<<9),	// 0x0000_0200
		Unmuted						=   (1<<10)	// 0x0000_0400
	}

	/// <remarks/>
	[System.Flags()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.calberel.de")]
	public enum ConfMemberFlags
	{
		EMPTY = (1<<0),
		CAN_SPEAK = (1<<1),
		CAN_HEAR = (1<<2),
		TALKING = (1<<3),
		MOD = (1<<4),
		IDLE = (1<<5),
	}

	/// <remarks/>
	[System.Flags()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.calberel.de")]
	public enum ConfMemberExtendedFlags
	{
		EMPTY = (1 << 0),
		ACTIVATOR = (1 << 1),
		CREATOR = (1 << 2),
		MUTE_ONJOIN = (1 << 3),
		MUTE_ACTIVE = (1 << 4),
		FORBID_MULTIJOIN = (1 << 5),
		SOLO_CONFMEMBER = (1 << 6),
		LAST_CONFMEMBER = (1 << 7),
		OTHER = (1 << 8),
		WEBAPP = (1 << 9),
		PHONEAPP = (1 << 10)
	}

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.calberel.de")]
	public enum VolumeTypeChange {

		/// <remarks/>
		None,

		/// <remarks/>
		Out,

		/// <remarks/>
		In,
	}

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.calberel.de")]
	public enum RecordingActionType {

		/// <remarks/>
		None,

		/// <remarks/>
		Start,

		/// <remarks/>
		Stop,

		/// <remarks/>
		Pause,

		/// <remarks/>
		Resume,
	}

	/// <remarks/>
	[System.Flags()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.calberel.de")]
	public enum ConferenceDialInType {
		Unknown = (1<<0),
		Cti = (1<<1),
		AnyDevice = (1<<2),
		Softphone = (1<<3),
		ISDNAccess = (1<<4),
		GSMAccess = (1<<5),
	}

	#endregion Conference Enums

	#region forward


	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.calberel.de")]
	public enum ForwardingType
	{

		/// <remarks/>
		immediate,

		/// <remarks/>
		time,

		/// <remarks/>
		busy,

		/// <remarks/>
		busy_2,

		/// <remarks/>
		busy_3,

		/// <remarks/>
		unavailable,

		/// <remarks/>
		unavailable_2,

		/// <remarks/>
		dnd,

		/// <remarks/>
		unknown,

		/// <remarks/>
		special,
	}


	/// <remarks/>
	[System.Flags()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.calberel.de")]
	public enum ForwardState
	{
		off                 = (1 << 0),
		internOn            = (1 << 1),
		externOn            = (1 << 2),
		internCampOn        = (1 << 3),
		externCampOn        = (1 << 4),
		internReject        = (1 << 5),
		externReject        = (1 << 6)
	}

	#endregion forward
}

#region ScreenSharingHelper
namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Helper.ScreenSharing
{
	public enum InternalMemberType
	{
		Unknown,
		Consumer,
		Presenter
	}
}
#endregion
#pragma warning restore 1591
