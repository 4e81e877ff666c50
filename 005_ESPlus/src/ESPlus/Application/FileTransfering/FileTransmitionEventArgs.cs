namespace ESPlus.Application.FileTransfering
{
    using ESPlus.FileTransceiver;
}
