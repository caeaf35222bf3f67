// Stand-in for an Azure Service Bus namespace, written for this library's tests: it is not the real service.
// It keeps queues, topics and subscriptions in memory and serves only what the library's clients call:
// - AMQP 1.0 over TLS (for Microsoft.Azure.ServiceBus): claims-based auth, send one or a batch, scheduled
//   messages, receive-and-delete and peek-lock receiving, completion, lock expiry and redelivery;
// - the administration REST/ATOM API over plain HTTP (for Azure.Messaging.ServiceBus with
//   UseDevelopmentEmulator=true): exists, create and delete of queues, topics and subscriptions.
// Peek-locks last 5 seconds.
// Usage: node server.js --cert cert.pem --key key.pem [--amqp-port 5671] [--http-port 5380]
'use strict';

const fs = require('fs');
const http = require('http');
const crypto = require('crypto');
const container = require('rhea');

const types = container.types;
const amqpMessage = container.message;

const args = {};
for (let i = 2; i < process.argv.length; i += 2) args[process.argv[i].replace(/^--/, '')] = process.argv[i + 1];

const LOCK_DURATION_MS = 5000;
const SECTION_HEADER = 0x70, SECTION_DELIVERY_ANNOTATIONS = 0x71, SECTION_MESSAGE_ANNOTATIONS = 0x72;
const BATCH_FORMAT = 0x80013700;

// path (lower case) -> { kind: 'queue' | 'topic' | 'subscription', name, topic?, messages: [], links: Set }
const entities = new Map();
let nextSequenceNumber = 1;

const key = (path) => path.toLowerCase();
const subscriptionsOf = (topic) => [...entities.values()].filter((e) => e.kind === 'subscription' && key(e.topic) === key(topic));

// ---- messages -------------------------------------------------------------------------------------------

// Splits an encoded AMQP message into its sections, keeping each section's bytes.
function readSections(buffer) {
    const reader = new types.Reader(buffer);
    const sections = [];
    while (reader.remaining()) {
        const start = reader.position;
        const section = reader.read();
        sections.push({ code: Number(section.descriptor.value), typed: section, bytes: buffer.slice(start, reader.position) });
    }
    return sections;
}

function enqueue(entity, encoded) {
    const sections = readSections(encoded);
    const annotations = sections.find((s) => s.code === SECTION_MESSAGE_ANNOTATIONS);
    const pairs = annotations ? annotations.typed.value : [];
    let availableAt = Date.now();
    for (let i = 0; i < pairs.length; i += 2) {
        if (String(pairs[i].value) === 'x-opt-scheduled-enqueue-time') availableAt = types.unwrap(pairs[i + 1]).getTime();
    }
    const body = sections.filter((s) => ![SECTION_HEADER, SECTION_DELIVERY_ANNOTATIONS, SECTION_MESSAGE_ANNOTATIONS].includes(s.code));
    const targets = entity.kind === 'topic' ? subscriptionsOf(entity.name) : [entity];
    const sequenceNumber = nextSequenceNumber++;
    for (const target of targets) {
        target.messages.push({
            sequenceNumber, pairs, availableAt, enqueuedAt: Date.now(), deliveryCount: 0, lockToken: null, lockedUntil: 0,
            rest: Buffer.concat(body.map((s) => s.bytes))
        });
        pump(target);
    }
    return sequenceNumber;
}

// Re-encodes a stored message with the header and annotations a receiver reads.
function encodeForDelivery(stored) {
    const writer = new types.Writer();
    writer.write(amqpMessage.header({ delivery_count: stored.deliveryCount }).described());
    const pairs = stored.pairs.concat([
        types.wrap_symbol('x-opt-sequence-number'), types.wrap_long(stored.sequenceNumber),
        types.wrap_symbol('x-opt-enqueued-time'), types.wrap_timestamp(stored.enqueuedAt)
    ]);
    if (stored.lockToken) pairs.push(types.wrap_symbol('x-opt-locked-until'), types.wrap_timestamp(stored.lockedUntil));
    writer.write(types.described(types.wrap_ulong(SECTION_MESSAGE_ANNOTATIONS), types.Map32(pairs)));
    return Buffer.concat([writer.toBuffer(), stored.rest]);
}

// Deliveries queued on a link but not yet written still use up its credit.
function unsentDeliveries(sender) {
    const outgoing = sender.session.outgoing;
    let count = 0;
    for (let id = outgoing.next_pending_delivery; id < outgoing.next_delivery_id; id++) {
        const delivery = outgoing.deliveries.by_id(id);
        if (delivery && delivery.link === sender) count++;
    }
    return count;
}

function pump(entity) {
    const now = Date.now();
    for (const sender of entity.links) {
        let credit = sender.credit - unsentDeliveries(sender);
        while (credit > 0) {
            const stored = entity.messages.find((m) => m.availableAt <= now && m.lockedUntil <= now);
            if (!stored) return;
            if (stored.lockToken) stored.deliveryCount++;
            if (sender.local.attach.snd_settle_mode === 1) {
                // receive-and-delete: the message leaves the entity as it is sent, pre-settled
                entity.messages.splice(entity.messages.indexOf(stored), 1);
                stored.lockToken = null;
                sender.send(encodeForDelivery(stored), crypto.randomBytes(16), 0);
            } else {
                stored.lockToken = crypto.randomBytes(16);
                stored.lockedUntil = now + LOCK_DURATION_MS;
                const delivery = sender.send(encodeForDelivery(stored), stored.lockToken, 0);
                delivery.stored = stored;
                delivery.lockToken = stored.lockToken;
            }
            credit--;
        }
    }
}

setInterval(() => entities.forEach(pump), 100).unref();

// Settles a peek-locked delivery by echoing the receiver's outcome.
function settle(context, completes) {
    const delivery = context.delivery;
    const stored = delivery.stored;
    const entity = context.sender.entity;
    const holdsLock = stored && entity && entity.messages.includes(stored) && stored.lockToken === delivery.lockToken && stored.lockedUntil > Date.now();
    if (!holdsLock) {
        delivery.update(true, amqpMessage.rejected({ error: { condition: 'com.microsoft:message-lock-lost', description: 'The lock on the message was lost.' } }).described());
        return;
    }
    if (completes) {
        entity.messages.splice(entity.messages.indexOf(stored), 1);
    } else {
        stored.lockedUntil = 0;
    }
    delivery.update(true, delivery.remote_state.described());
    pump(entity);
}

// ---- AMQP links ----------------------------------------------------------------------------------------

function entityOf(address) {
    return address ? entities.get(key(address.replace(/\/\$management$/i, ''))) : undefined;
}

function answerAttach(link) {
    const remote = link.remote.attach;
    const describe = (terminus) => (terminus && typeof terminus.described === 'function' ? terminus.described() : null);
    link.local.attach.source = describe(remote.source);
    link.local.attach.target = describe(remote.target);
    link.local.attach.snd_settle_mode = remote.snd_settle_mode;
    link.local.attach.rcv_settle_mode = remote.rcv_settle_mode;
    link.local.attach.max_message_size = 1024 * 1024;
}

function isSpecial(address) {
    return address === '$cbs' || /\/\$management$/i.test(address || '');
}

container.sasl_server_mechanisms = { MSSBCBS: () => ({ start() { this.outcome = true; this.username = 'cbs'; } }) };

container.on('sender_open', (context) => {
    const sender = context.sender;
    answerAttach(sender);
    const address = sender.source && sender.source.address;
    if (isSpecial(address)) return;
    const entity = entityOf(address);
    if (!entity || entity.kind === 'topic') {
        sender.close({ condition: 'amqp:not-found', description: `The messaging entity '${address}' could not be found.` });
        return;
    }
    entity.links.add(sender);
    sender.entity = entity;
});

container.on('receiver_open', (context) => {
    const receiver = context.receiver;
    answerAttach(receiver);
    const address = receiver.target && receiver.target.address;
    if (!isSpecial(address) && (!entityOf(address) || entityOf(address).kind === 'subscription')) {
        receiver.close({ condition: 'amqp:not-found', description: `The messaging entity '${address}' could not be found.` });
    }
});

container.on('sendable', (context) => context.sender.entity && pump(context.sender.entity));

function forgetLink(context) {
    if (context.sender && context.sender.entity) context.sender.entity.links.delete(context.sender);
}
container.on('sender_close', forgetLink);
container.on('sender_error', forgetLink);
const forgetConnection = (context) => entities.forEach((e) => e.links.forEach((l) => l.connection === context.connection && e.links.delete(l)));
container.on('connection_close', forgetConnection);
container.on('disconnected', forgetConnection);
container.on('error', (error) => console.error('link error:', error.stack));

container.on('accepted', (context) => settle(context, true));
container.on('rejected', (context) => settle(context, true));
container.on('released', (context) => settle(context, false));

function reply(receiver, request, applicationProperties, body) {
    const replyTo = request.reply_to;
    const senders = [];
    for (const link of Object.values(receiver.session.links || {})) if (link.is_sender()) senders.push(link);
    const sender = senders.find((l) => l.target && l.target.address === replyTo)
        || senders.find((l) => l.source && l.source.address === receiver.target.address);
    if (!sender) return;
    sender.send({ correlation_id: request.message_id, to: replyTo, application_properties: applicationProperties, body });
}

function handleManagement(receiver, request) {
    const entity = entityOf(receiver.target.address);
    const operation = request.application_properties && request.application_properties.operation;
    if (operation !== 'com.microsoft:schedule-message') {
        reply(receiver, request, { statusCode: types.wrap_int(501), statusDescription: `${operation} is not supported` }, null);
        return;
    }
    const sequenceNumbers = request.body.messages.map((m) => enqueue(entity, m.message));
    reply(receiver, request, { statusCode: types.wrap_int(200), statusDescription: 'OK' },
        types.wrap_map({ 'sequence-numbers': types.wrap_array(sequenceNumbers, 0x81) }, types.wrap_string));
}

container.on('message', (context) => {
    const receiver = context.receiver;
    const address = receiver.target.address;
    if (address === '$cbs') {
        // claims-based auth: every token is taken, for an entity that exists
        const audience = decodeURIComponent(new URL(context.message.application_properties.name).pathname.slice(1));
        reply(receiver, context.message, entityOf(audience)
            ? { 'status-code': types.wrap_int(202), 'status-description': 'Accepted' }
            : { 'status-code': types.wrap_int(404), 'status-description': `The messaging entity '${audience}' could not be found.` }, null);
    } else if (isSpecial(address)) {
        handleManagement(receiver, context.message);
    } else if (context.format === BATCH_FORMAT) {
        readSections(context.message).filter((s) => s.code === 0x75).forEach((s) => enqueue(entityOf(address), s.typed.value));
    } else {
        enqueue(entityOf(address), amqpMessage.encode(context.message));
    }
});

// ---- administration REST/ATOM ------------------------------------------------------------------------

const descriptionElement = { queue: 'QueueDescription', topic: 'TopicDescription', subscription: 'SubscriptionDescription' };

function entry(entity) {
    return '<entry xmlns="http://www.w3.org/2005/Atom">'
        + `<title type="text">${entity.name}</title><updated>${new Date().toISOString()}</updated>`
        + `<content type="application/xml"><${descriptionElement[entity.kind]} xmlns="http://schemas.microsoft.com/netservices/2010/10/servicebus/connect" xmlns:i="http://www.w3.org/2001/XMLSchema-instance"/></content>`
        + '</entry>';
}

function parsePath(url) {
    const path = decodeURIComponent(new URL(url, 'http://localhost').pathname).replace(/^\/+|\/+$/g, '');
    const parts = path.split('/');
    if (parts.length === 3 && parts[1].toLowerCase() === 'subscriptions') {
        return { path, kind: 'subscription', name: parts[2], topic: parts[0] };
    }
    return { path, name: path };
}

http.createServer((request, response) => {
    let body = '';
    request.on('data', (chunk) => { body += chunk; });
    request.on('end', () => {
        const target = parsePath(request.url);
        const existing = entities.get(key(target.path));
        const send = (status, xml) => {
            response.writeHead(status, { 'Content-Type': 'application/atom+xml;type=entry;charset=utf-8' });
            response.end(xml || '');
        };
        if (request.method === 'GET') {
            send(existing ? 200 : 404, existing && entry(existing));
        } else if (request.method === 'PUT') {
            if (existing) return send(409);
            const kind = target.kind || (body.includes('<TopicDescription') ? 'topic' : 'queue');
            if (kind === 'subscription' && !entities.has(key(target.topic))) return send(404);
            const entity = { kind, name: target.name, topic: target.topic, messages: [], links: new Set() };
            entities.set(key(target.path), entity);
            send(201, entry(entity));
        } else if (request.method === 'DELETE') {
            if (!existing) return send(404);
            entities.delete(key(target.path));
            if (existing.kind === 'topic') subscriptionsOf(existing.name).forEach((s) => entities.delete(key(`${s.topic}/subscriptions/${s.name}`)));
            send(200);
        } else {
            send(405);
        }
    });
}).listen(Number(args['http-port'] || 5380), '127.0.0.1');

container.listen({
    port: Number(args['amqp-port'] || 5671), host: '127.0.0.1', transport: 'tls',
    key: fs.readFileSync(args.key), cert: fs.readFileSync(args.cert)
});

console.log('Service Bus stand-in listening: AMQP over TLS on %s, administration over HTTP on %s', args['amqp-port'] || 5671, args['http-port'] || 5380);
