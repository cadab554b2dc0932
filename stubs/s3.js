// Stand-in for S3: the npm package s3rver, with a bucket "reports". The AWS SDK for .NET sends
// upload bodies aws-chunked (a signature line before each chunk), which s3rver would store as is,
// so such bodies are decoded to their plain bytes first.
const S3rver = require('s3rver');
const { PassThrough } = require('stream');

const [directory, port = '4568'] = process.argv.slice(2);
const server = new S3rver({ address: '127.0.0.1', port: Number(port), directory, silent: true, configureBuckets: [{ name: 'reports' }] });
server.middleware.unshift(async (ctx, next) => {
  if ((ctx.get('x-amz-content-sha256') || '').startsWith('STREAMING-')) {
    const parts = [];
    for await (const part of ctx.req) parts.push(part);
    const raw = Buffer.concat(parts);
    const body = new PassThrough();
    for (let at = 0, size = 1; size > 0;) {
      const lineEnd = raw.indexOf('\r\n', at);
      size = parseInt(raw.toString('latin1', at, lineEnd).split(';')[0], 16) || 0;
      body.write(raw.subarray(lineEnd + 2, lineEnd + 2 + size));
      at = lineEnd + 2 + size + 2;
    }
    body.end();
    ctx.req = body;
  }
  await next();
});
server.run().then(() => console.log(`s3rver on 127.0.0.1:${port}`));
