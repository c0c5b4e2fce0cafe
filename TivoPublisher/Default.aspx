<%@ Page Language="C#" Inherits="TivoPublisher._Default" %>
<!DOCTYPE html>
<html>
<head><title>TiVo recordings</title></head>
<body>
  <p>This server publishes its copied TiVo recordings to the TiVo DVRs of the home network.</p>
</body>
</html>
