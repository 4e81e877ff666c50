using System;
using ESPlus.Application.Basic;
using ESPlus.Application.Contacts;
using ESPlus.Application.CustomizeInfo;
using ESPlus.Application.DynamicGroup;
using ESPlus.Application.FileTransfering;
using ESPlus.Application.P2PSession;
using ESPlus.Core;
using Xunit;

namespace SelneVex.Tests
{
    /// <summary>
    /// The message-type rooms registered with the RoomManager the way the server engine does it.
    /// </summary>
    public class MessageTypeRoomTests
    {
        [Fact]
        public void EngineRoomsRegisterAndNameEachTypeByItsRoom()
        {
            BasicMessageTypeRoom basic = new BasicMessageTypeRoom();
            basic.Initialize();
            CustomizeMessageTypeRoom customize = new CustomizeMessageTypeRoom();
            customize.Initialize();
            FileMessageTypeRoom file = new FileMessageTypeRoom();
            file.Initialize();
            P2PSessionMessageTypeRoom p2p = new P2PSessionMessageTypeRoom();
            p2p.Initialize();
            ContactsMessageTypeRoom contacts = new ContactsMessageTypeRoom();
            contacts.Initialize();
            DynamicGroupMessageTypeRoom group = new DynamicGroupMessageTypeRoom();
            group.Initialize();
            IMessageTypeRoom[] rooms = { basic, customize, file, contacts, group, p2p };

            RoomManager manager = new RoomManager(rooms, null);
            manager.RegisterKeys();

            Assert.Equal("BasicMessageTypeRoom.Logon", manager.GetServiceName(basic.Logon));
            Assert.Equal("DynamicGroupMessageTypeRoom.GroupmateOfflineNotify", manager.GetServiceName(group.GroupmateOfflineNotify));
            Assert.True(basic.Contains(basic.Logon));
            Assert.True(file.Contains(file.FilePackageData));
            Assert.False(customize.Contains(basic.Logon));
            // The engine lets type 100 through on a fresh channel, so no room may claim it.
            Assert.DoesNotContain(rooms, room => room.Contains(100));
        }

        [Fact]
        public void OverlappingRoomsAreRefused()
        {
            FileMessageTypeRoom first = new FileMessageTypeRoom();
            first.Initialize();
            FileMessageTypeRoom second = new FileMessageTypeRoom();
            second.Initialize();

            RoomManager manager = new RoomManager(new IMessageTypeRoom[] { first, second }, null);

            Assert.Throws<Exception>(() => manager.RegisterKeys());
        }
    }
}
