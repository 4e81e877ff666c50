/*
 * Passes channel messages on to an injected forward target, adding the stored owner ID to every
 * call and turning any exception from the target into a high-severity log entry. The target,
 * logger and owner ID are set through setters, and the target and logger must both be set before
 * any forward. A null target throws inside the try and is logged, but a null logger makes the
 * catch block itself throw. The Try variants return the target's answer, or false when it threw.
 * ForwardDefault routes a message to the destination user named in its own header.
 */
namespace ChannelActions;

using ESBasic.Loggers;

using SelneVex;

using System;

using Messaging.Sending;

using ChannelMessage = Messages.Message;

class ActionForwarder : ChannelActionBase, ChannelSender, IMessageSender {
    IActionForwardTarget forwardTarget;
    public void SetForwardTarget(IActionForwardTarget target) {
        this.forwardTarget = target;
    }

    protected IAgileLogger logger;
    public void SetLogger(IAgileLogger agileLogger) {
        this.logger = agileLogger;
    }

    string ownerID;
    public string GetOwnerID() {
        return ownerID;
    }

    public void SetOwnerID(string id) {
        ownerID = id;
    }

    protected override void Forward(ChannelMessage message, string destUserID, ClientType clientType, bool flag, ActionTypeOnChannelIsBusy actionTypeOnChannelIsBusy) {
        try {
            // Exceptions are caught here so that one failed forward is logged rather than reaching
            // the caller.
            this.forwardTarget.Forward(this.ownerID, message, destUserID, clientType, flag, actionTypeOnChannelIsBusy);
        } catch (Exception ex) {
            this.logger.Log(ex, $"Impossible to forward channel creating reqeust from client with ID({message.GetHeader().GetUserID()}) to client with ID:{destUserID},ClientType={clientType}", ErrorLevel.High);
        }
    }

    protected override bool TryForward(ChannelMessage message, string destUserID, bool flag, ActionTypeOnChannelIsBusy actionTypeOnChannelIsBusy) {
        try {
            // The target's bool is returned unchanged, and false also stands for a caught
            // exception, so callers cannot tell a refusal from a failure.
            return this.forwardTarget.Forward(this.ownerID, message, destUserID, flag, actionTypeOnChannelIsBusy);
        } catch (Exception ex) {
            this.logger.Log(ex, $"Impossible to forward channel creating reqeust from client with ID({message.GetHeader().GetUserID()}) to client with ID:{destUserID}", ErrorLevel.High);

            return false;
        }
    }

    protected override bool TryForwardTo(ChannelMessage message, string destUserID, string tag, Int32 number, bool flag) {
        try {
            return this.forwardTarget.Forward(this.ownerID, message, destUserID, tag, number, flag);
        } catch (Exception ex) {
            this.logger.Log(ex, $"Impossible to forward operation log upload reqeust from client with ID({message.GetHeader().GetUserID()}) to client with ID:{destUserID}", ErrorLevel.High);

            return false;
        }
    }

    protected override void ForwardRemoval(ChannelMessage message) {
        try {
            // Only the owner ID and the message are passed; the target works out the destination
            // from the message.
            this.forwardTarget.ForwardRemoval(this.ownerID, message);
        } catch (Exception ex) {
            this.logger.Log(ex, $"Impossible to forward select multiple operator request from client with ID({message.GetHeader().GetUserID()}) from client with ID:{message.GetHeader().GetDestUserID()}", ErrorLevel.High);
        }
    }

    public void ForwardDefault(ChannelMessage message) {
        // The destination comes from the message header, with flag true and Continue as the
        // busy-channel action; the success result is discarded.
        TryForward(message, message.GetHeader().GetDestUserID(), true, ActionTypeOnChannelIsBusy.Continue);
    }
}
