#!/usr/bin/env python3
"""Stand-in for the S3 server, which can't be had here: moto's server on loopback.

Usage: python3 stubs/s3_standin.py COMMAND [ARG...]

Starts moto's server on a free loopback port with signature checking on: its first
calls (INITIAL_NO_AUTH_ACTION_COUNT) make an IAM user with an s3:* policy and an access key, and
every later request must carry a correct AWS Signature V4. Starts Xvfb for the login forms, runs
COMMAND with
    S3_STANDIN_ENDPOINT          localhost:PORT
    S3_STANDIN_ACCESS_KEY_ID     the user's access key
    S3_STANDIN_SECRET_ACCESS_KEY its secret
    DISPLAY                      the Xvfb display
and stops what it started. Exits with COMMAND's exit code.
"""
import hashlib, json, os, signal, socket, subprocess, sys, time

import boto3

SETUP_CALLS = 3  # create_user, put_user_policy, create_access_key


def free_port():
    with socket.socket() as s:
        s.bind(("127.0.0.1", 0))
        return s.getsockname()[1]


def wait_for_port(port, process):
    for _ in range(300):
        if process.poll() is not None:
            sys.exit("stand-in: a server exited at start")
        try:
            socket.create_connection(("127.0.0.1", port), timeout=1).close()
            return
        except OSError:
            time.sleep(0.1)
    sys.exit("stand-in: a server did not start")


def serve(port):
    """moto's server, mended where it answers otherwise than S3: it checks each signature against
    the URL as it was sent (moto rebuilds the URL from the decoded one, so a query value such as
    prefix=dir%2F would be checked as dir/ and its correct signature refused), sets an object's
    ACL from the AccessControlPolicy in the body (moto took it from headers alone), names
    the roots of a bucket's versioning state and of a part listing VersioningConfiguration and
    ListPartsResult, and refuses a request with an x-amz-* header left out of SignedHeaders or a
    body that doesn't match its x-amz-content-sha256 (moto checked neither), as S3 does."""
    from moto.s3.exceptions import S3ClientError
    from moto.s3.responses import S3Response
    from moto.server import main as moto_main

    setup_class = S3Response.setup_class

    def setup_class_with_raw_uri(self, request, full_url, headers):
        setup_class(self, request, full_url, headers)
        raw_uri = getattr(request, "environ", {}).get("RAW_URI")
        if raw_uri:
            self.uri = "%s://%s%s" % (self.parsed_url.scheme, self.parsed_url.netloc, raw_uri)

    def root_named_as_s3(name, moto_root, root):
        answer = getattr(S3Response, name)

        def answer_as_s3(self):
            status, headers, body = answer(self)
            return status, headers, body.replace(moto_root, root)
        setattr(S3Response, name, answer_as_s3)

    def put_object_acl_from_body(self):
        if self.body and not self._acl_from_headers(self.headers):
            self.backend.put_object_acl(self.bucket_name, self.parse_key_name(), self._acl_from_body())
            return 200, {}, ""
        return put_object_acl(self)

    def authenticate_as_s3(self, *args, **kwargs):
        authenticate(self, *args, **kwargs)
        signed = self.headers.get("Authorization", "").partition("SignedHeaders=")[2].partition(",")[0].split(";")
        if any(name.lower().startswith("x-amz-") and name.lower() not in signed for name in self.headers.keys()):
            raise S3ClientError("AccessDenied", "There were headers present in the request which were not signed")
        content_sha256 = self.headers.get("x-amz-content-sha256", "UNSIGNED-PAYLOAD")
        if content_sha256 not in ("UNSIGNED-PAYLOAD", hashlib.sha256(self.body or b"").hexdigest()):
            raise S3ClientError("XAmzContentSHA256Mismatch", "The provided 'x-amz-content-sha256' header does not match what was computed.")

    authenticate = S3Response._authenticate_and_authorize_s3_action
    put_object_acl = S3Response.put_object_acl
    S3Response._authenticate_and_authorize_s3_action = authenticate_as_s3
    S3Response.setup_class = setup_class_with_raw_uri
    S3Response.put_object_acl = put_object_acl_from_body
    root_named_as_s3("get_bucket_versioning", "GetBucketVersioningResponse", "VersioningConfiguration")
    root_named_as_s3("list_parts", "ListPartsResponse", "ListPartsResult")
    moto_main(["-H", "127.0.0.1", "-p", port])


def create_user(endpoint):
    iam = boto3.client("iam", endpoint_url="http://" + endpoint, region_name="us-east-1",
                       aws_access_key_id="setup", aws_secret_access_key="setup")
    iam.create_user(UserName="backend")
    iam.put_user_policy(UserName="backend", PolicyName="s3", PolicyDocument=json.dumps(
        {"Version": "2012-10-17", "Statement": [{"Effect": "Allow", "Action": "s3:*", "Resource": "*"}]}))
    return iam.create_access_key(UserName="backend")["AccessKey"]


def main():
    if len(sys.argv) < 2:
        sys.exit(__doc__)
    if sys.argv[1] == "--serve":
        return serve(sys.argv[2])
    signal.signal(signal.SIGTERM, lambda signum, frame: sys.exit(128 + signum))
    port = free_port()
    env = dict(os.environ, INITIAL_NO_AUTH_ACTION_COUNT=str(SETUP_CALLS))
    started = []
    try:
        moto = subprocess.Popen([sys.executable, __file__, "--serve", str(port)],
                                env=env, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
        started.append(moto)
        wait_for_port(port, moto)
        endpoint = "localhost:%d" % port
        key = create_user(endpoint)

        display = next(n for n in range(90, 200) if not os.path.exists("/tmp/.X11-unix/X%d" % n))
        xvfb = subprocess.Popen(["Xvfb", ":%d" % display, "-screen", "0", "1280x1024x24", "-nolisten", "tcp"],
                                stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
        started.append(xvfb)
        for _ in range(100):
            if os.path.exists("/tmp/.X11-unix/X%d" % display) or xvfb.poll() is not None:
                break
            time.sleep(0.1)

        run_env = dict(os.environ, DISPLAY=":%d" % display, S3_STANDIN_ENDPOINT=endpoint,
                       S3_STANDIN_ACCESS_KEY_ID=key["AccessKeyId"],
                       S3_STANDIN_SECRET_ACCESS_KEY=key["SecretAccessKey"])
        return subprocess.call(sys.argv[1:], env=run_env)
    finally:
        for process in reversed(started):
            process.terminate()
            try:
                process.wait(10)
            except subprocess.TimeoutExpired:
                process.kill()


if __name__ == "__main__":
    sys.exit(main())
